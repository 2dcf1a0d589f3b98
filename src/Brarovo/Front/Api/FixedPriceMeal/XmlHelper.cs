/*
 * Stores fixed-price-meal settings on an order as XML external data under a single key.
 * LoadFpmDtoSafe reads and deserializes it, SaveFpmDto serializes and attaches it, and
 * DeleteFpmDto removes it. Save and delete authenticate with a fixed PIN through PluginContext
 * each time. GetFixedPriceMealItemName turns the stored meal count into the cheque line name used
 * by the processor.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Extensions;
using Brarovo.Front.Api.FixedPriceMeal.Properties;
using System.Globalization;

namespace Brarovo.Front.Api.FixedPriceMeal
{
    internal static class XmlHelper
    {
        private const string ExternalDataKey = "FixedPriceMeal";
        private const string Pin = "PIN_PLACEHOLDER";

        /// <summary>
        /// Absent or empty data returns null. Malformed XML is logged along with its raw text and
        /// also returns null, so callers treat unreadable data the same as no fixed-price meal.
        /// </summary>
        public static FixedPriceMealDto LoadFpmDtoSafe(this IOrder order)
        {
            if (order == null)
                throw new ArgumentNullException(nameof(order));

            var xml = PluginContext.Operations.TryGetOrderExternalDataByKey(order, ExternalDataKey);

            if (string.IsNullOrEmpty(xml))
            {
                return null;
            }

            try
            {
                return GetData<FixedPriceMealDto>(xml);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Current FixedPriceMeal xml value: {Environment.NewLine}{xml}", ex);
                return null;
            }
        }

        public static void SaveFpmDto(this IOrder order, IOperationService service, FixedPriceMealDto dto)
        {
            if (order == null)
                throw new ArgumentNullException(nameof(order));

            if (service == null)
                throw new ArgumentNullException(nameof(service));

            if (dto == null)
                throw new ArgumentNullException(nameof(dto));

            var xml = CreateXml(dto);

            service.AddOrderExternalData(
                ExternalDataKey,
                new ExternalDataItem(xml, false),
                order,
                GetCredentials()
                );

            PluginContext.Log.Info($"External data to order #{order.Number} ({order.Id}) added:{Environment.NewLine}{xml}");
        }

        public static void DeleteFpmDto(this IOrder order, IOperationService service)
        {
            if (order == null)
                throw new ArgumentNullException(nameof(order));

            if (service == null)
                throw new ArgumentNullException(nameof(service));

            service.DeleteOrderExternalData(ExternalDataKey, order, GetCredentials());
            PluginContext.Log.Info($"External data from order #{order.Number} ({order.Id}) deleted.");
        }

        /// <summary>
        /// Does nothing when the order has no stored record, so it never creates one. Otherwise it
        /// loads the record, applies the action, and saves the result back.
        /// </summary>
        public static void UpdateFpmDtoIfNeeded(this IOrder order, IOperationService service, Action<FixedPriceMealDto> updateAction)
        {
            var dto = order.LoadFpmDtoSafe();

            if (dto == null)
            {
                return;
            }

            updateAction(dto);

            order.SaveFpmDto(service, dto);
        }

        /// <summary>
        /// Deserialization errors here are not caught. Missing data makes GetData return null,
        /// which gives a count of 1.
        /// </summary>
        public static string GetFixedPriceMealItemName(IOrder order, decimal? vat)
        {
            var xml = order.TryGetOrderExternalDataByKey(ExternalDataKey);

            var dto = GetData<FixedPriceMealDto>(xml);

            var fpmCount = dto?.FpmCount ?? 1;

            return GetFPMName(fpmCount, vat);
        }

        private static string GetFPMName(int fpmCount, decimal? vat)
        {
            var name = $"{fpmCount} x {Resources.FixedPriceMealDish}";

            // Only under the pl-PL default culture is the VAT appended: count 2 with VAT 8 gives
            // "2 x <dish> 8%", and a null VAT gives "0%".
            if(CultureInfo.DefaultThreadCurrentCulture.Name == "pl-PL")
            {
                name = $"{name} {(vat != null ? vat.Value + "%" : "0%")}"; 
            }

            return name;
        }

        /// <summary>
        /// Empty input returns null instead of throwing. Invalid XML characters or a mismatched
        /// root element throw to the caller.
        /// </summary>
        private static T GetData<T>(string xmlData) where T : class
        {
            if (String.IsNullOrEmpty(xmlData)) return null;

            using (var strReader = new StringReader(xmlData))
            {
                var readerSettings = new XmlReaderSettings { CheckCharacters = true };
                using (var reader = XmlReader.Create(strReader, readerSettings))
                {
                    var serializer = new XmlSerializer(typeof(T));
                    var data = (T)serializer.Deserialize(reader);

                    reader.Close();
                    strReader.Close();

                    return data;
                }
            }
        }

        private static string CreateXml<T>(T data) where T : class
        {
            if (data == null)
                throw new ArgumentNullException(nameof(data));
            // Omitting the declaration makes the stored text start directly at the root element.
            var writerSettings = new XmlWriterSettings { CheckCharacters = true, OmitXmlDeclaration = true };
            using (var strWriter = new StringWriter())
            {
                using (var writer = XmlWriter.Create(strWriter, writerSettings))
                {
                    var serializer = new XmlSerializer(typeof(T));
                    serializer.Serialize(writer, data);
                    var xml = strWriter.ToString();

                    writer.Close();
                    strWriter.Close();
                    return xml;
                }
            }
        }

        /// <summary>
        /// Authenticates on every save or delete. No credentials are cached between calls.
        /// </summary>
        private static ICredentials GetCredentials()
        {
            return PluginContext.Operations.AuthenticateByPin(Pin);
        }
    }
}

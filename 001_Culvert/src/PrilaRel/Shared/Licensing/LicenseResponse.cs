using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace PrilaRel.Shared.Licensing {
    /// <summary>
    /// Ответ сервера лицензий. Принятый ответ хранится как лицензия продукта.
    /// </summary>
    [DataContract]
    internal sealed class LicenseResponse {
        [DataMember] public bool Accepted { get; set; }
        /// <summary>Текст для пользователя, в том числе причина отказа.</summary>
        [DataMember] public string Message { get; set; }
        [DataMember] public string Product { get; set; }
        [DataMember] public LicenseKind Kind { get; set; }
        /// <summary>Окончание пробного периода, UTC.</summary>
        [DataMember] public DateTime? Expires { get; set; }
    }

    /// <summary>
    /// JSON of the licence requests, responses and the stored licence.
    /// </summary>
    internal static class LicenseJson {
        public static string Write(object value) {
            using (var ms = new MemoryStream()) {
                new DataContractJsonSerializer(value.GetType()).WriteObject(ms, value);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        /// <summary>
        /// Throws SerializationException for text that is not such a JSON object.
        /// </summary>
        public static T Read<T>(string json) {
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json))) {
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(ms);
            }
        }
    }
}

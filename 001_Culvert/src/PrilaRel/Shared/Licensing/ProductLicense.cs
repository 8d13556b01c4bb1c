/*
 * Keeps the licence state of one product on this machine in a JSON file under the user's
 * application data. Store writes a response the server accepted. Refresh turns that file into one
 * LicenseState plus an expiry; the constructor calls Refresh, but Store does not. So State changes
 * only on the next Refresh. StateText and DenyReason turn the state into text for the user.
 */
using System;
using System.IO;
using System.Runtime.Serialization;

namespace PrilaRel.Shared.Licensing {
    /// <summary>
    /// Лицензия продукта на этом компьютере: принятый сервером ответ, сохранённый в данных
    /// приложения пользователя (PrilaRel\{product}.lic).
    /// </summary>
    internal sealed class ProductLicense {
        private readonly string _where;

        /// <param name="where">где активировать, для текста отказа.</param>
        public ProductLicense(string product, string version, string where) {
            Product = product;
            Version = version;
            _where = where;
            Refresh();
        }

        public string Product { get; }
        public string Version { get; }
        public LicenseState State { get; private set; }
        /// <summary>Окончание пробного периода, UTC; null для других состояний.</summary>
        public DateTime? Expires { get; private set; }

        public bool CanUse => State == LicenseState.Licensed || State == LicenseState.Trial;

        private string FilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PrilaRel", Product + ".lic");

        /// <summary>
        /// Reads the stored licence again. A trial past its expiry reads as TrialExpired.
        /// </summary>
        public void Refresh() {
            // Expires is cleared first, so only the trial branch below leaves a date set.
            Expires = null;
            if (!File.Exists(FilePath)) {
                State = LicenseState.NotActivated;
                return;
            }
            LicenseResponse stored;
            try {
                stored = LicenseJson.Read<LicenseResponse>(File.ReadAllText(FilePath));
            } catch (Exception e) when (e is SerializationException || e is IOException) {
                State = LicenseState.Invalid;
                return;
            }
            // A file issued for another product, or a JSON null, reads as Invalid.
            if (stored == null || stored.Product != Product) {
                State = LicenseState.Invalid;
            } else if (stored.Kind == LicenseKind.Full) {
                State = LicenseState.Licensed;
            } else {
                Expires = stored.Expires;
                // A trial with no expiry compares false through the lifted DateTime? comparison
                // and so reads as TrialExpired.
                State = stored.Expires > DateTime.UtcNow ? LicenseState.Trial : LicenseState.TrialExpired;
            }
        }

        /// <summary>
        /// Stores a response the server accepted; Refresh reads it.
        /// </summary>
        public void Store(LicenseResponse response) {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, LicenseJson.Write(response));
        }

        public string StateText {
            get {
                switch (State) {
                    case LicenseState.Licensed: return "Лицензия активирована";
                    // Expires is non-null here, because Trial is set only when the stored expiry
                    // is later than now. It is shown in local time.
                    case LicenseState.Trial: return "Пробный период до " + Expires.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
                    case LicenseState.TrialExpired: return "Пробный период закончился";
                    case LicenseState.Invalid: return "Файл лицензии повреждён или выдан для другой программы";
                    default: return "Лицензия не активирована";
                }
            }
        }

        public string DenyReason() {
            return StateText + ". Активируйте лицензию " + _where + ".";
        }
    }
}

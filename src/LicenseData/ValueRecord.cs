/*
 * A plain mutable record of five strings: identifier, title, category, note and owner. Each
 * property reads or writes its backing field directly.
 */
#pragma warning disable 1591
#pragma warning disable 1587
#pragma warning disable 1570
namespace LicenseData {
    using System.Runtime.CompilerServices;
    using System.Resources;
    using System.Security.Cryptography;
    internal class ValueRecord {
        /// <summary>
        /// Fields start as null, and the setters store null or any string without checks or
        /// trimming, so readers must handle null on every property.
        /// </summary>
        private string identifier;
        private string title;
        private string category;
        private string note;
        private string owner;
        public string Identifier {
            get {
                return identifier;
            }
            set {
                identifier = value;
            }
        }
        public string Title {
            get {
                return title;
            }
            set {
                title = value;
            }
        }
        public string Category {
            get {
                return category;
            }
            set {
                category = value;
            }
        }
        public string Note {
            get {
                return note;
            }
            set {
                note = value;
            }
        }
        public string Owner {
            get {
                return owner;
            }
            set {
                owner = value;
            }
        }
    }
}

/*
 * Base for transaction libraries that convert SECS transactions, messages and items to and from
 * XML and text. CreateFromFile loads the XML and picks one of three concrete stores by the
 * document's root element name. It returns that store only when the store's Validate accepts the
 * same path, and null otherwise. Subclasses supply lookup by name or by stream and function,
 * merging, loading and saving.
 */
using System.Collections.Generic;
using System.Xml.Linq;
using SecsXmlStorage;
using MessageHandlers;

namespace Ralvelix.RenraTec
{
    public abstract class SECSLibrary
    {
        private string name;
        private string description;

        /// <summary>
        /// Fields start as empty strings and are then set through the properties, so any logic
        /// added to the setters also runs during construction.
        /// </summary>
        protected SECSLibrary(string name, string description)
        {
            this.name = "";
            this.description = "";
            Name = name;
            Description = description;
        }

        public string Name
        {
            get
            {
                return name;
            }
            set
            {
                name = value;
            }
        }

        public string Description 
        { 
            get
            {
                return description;
            }
            set
            {
                description = value;
            }
        }

        /// <summary>
        /// XDocument.Element checks only the root element, so a matching name deeper in the file is
        /// not found, and the first matching branch wins. XDocument.Load throws on a missing file
        /// or malformed XML rather than returning null. A fresh store validates the path itself
        /// before it is returned.
        /// </summary>
        public static SECSLibrary CreateFromFile(string path)
        {
            XDocument document = XDocument.Load(path);

            if (document.Element("BZgguuguDcsNUW705fc") != null)
            {
                XmlTransactionStore store = new XmlTransactionStore();
                if (store.Validate(path))
                    return store;

                return null;
            }
            else if(document.Element("p2HkmsgExmhwQeyZpfy") != null)
            {
                XmlSecsTransactionStore store = new XmlSecsTransactionStore();
                if (store.Validate(path))
                    return store;

                return null;
            }
            else if (document.Element("tIyh5qgkWvEMqrBeUqt") != null)
            {
                TransactionStore store = new TransactionStore();
                if (store.Validate(path))
                    return store;

                return null;
            }
            else
            {
                return null;
            }
        }

        public abstract void ApplyTransaction(SECSTransaction transaction);
        public abstract SECSTransaction ParseTransaction(string name);
        public abstract void RemoveTransaction(string name);
        /// <summary>
        /// Lookups by stream alone and by stream plus function, visible only inside this assembly.
        /// </summary>
        internal abstract bool HasTransaction(int stream);
        internal abstract bool HasTransactionRange(int stream, int function);

        public abstract SECSMessage ParseMessage(string name);
        internal abstract List<SECSMessage> ParseMessageRange(int stream, int function);

        public abstract bool Validate(string path);

        public abstract SECSTransaction XmlToTransaction(XElement element);
        public abstract SECSTransaction LoadTransaction(string name);
        public abstract void SaveTransaction(string path);

        public abstract XElement TransactionToXml(SECSTransaction transaction);
        public abstract string TransactionToText(SECSTransaction transaction);

        public abstract XElement ItemToXml(SECSItem item);
        public abstract SECSItem XmlToItem(XElement element);

        public abstract XElement MessageToXml(SECSMessage message);
        public abstract SECSMessage XmlToMessage(XElement element);

        /// <summary>
        /// Both items are passed by ref, so an implementation can replace either one; the result
        /// reports whether they were merged.
        /// </summary>
        internal abstract bool TryMergeItems(ref SECSItem first, ref SECSItem second);
    }
}

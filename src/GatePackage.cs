using System;
using System.Security.Cryptography;
using System.Text;

namespace BelreVel
{
    /// <summary>
    /// Ein GatePackage stellt einen generischen Datentransporter dar
    /// und transportiert alle notwenigen Informationen zur Identifizierung
    /// eines Datenblocks innerhalb des Datenaustausches
    /// </summary>
    public class GatePackage
    {
        /// <summary>
        /// Der Namensraum, in dem der Name des &uuml;bergebenen Datenblockes eindeutig
        /// sein soll.
        /// </summary>
        private string _namespace;

        /// <summary>
        /// Der eigentliche Name, unter dem ein Datenblock gehandelt wird.
        /// Innerhalb eines Bundles sollte dies ein Dateiname sein.
        /// </summary>
        private string _name;

        /// <summary>
        /// Ein Zeitstempel dieses Datenblockes. Im Regelfalle sollte er nachgeführt
        /// werden, wenn der Datenblock geändert wird.
        /// </summary>
        public Int64 TimeStamp;

        /// <summary>
        /// Die eigentlichen Daten innerhalb eines GatePackage.
        /// Im Regelfalle wird hier der Datenblock innerhalb eines
        /// XmlDocuments enthalten sein, kann aber auch eine andere
        /// Form von Daten enthalten
        /// </summary>
        private byte[] _data;

        /// <summary>
        /// Gibt an, ob dieses GatePackage von einem anderen Knoten bestätigt wird.
        /// </summary>
        public bool isOnline;

        /// <summary>
        /// Versionsnummer des Packages.
        /// </summary>
        private int _version;

        /// <summary>
        /// Wird dieser StringBuilder nicht auf null gelöscht, entspricht das GatePackage
        /// nach dem Löschen eines Datenfeldes auch nicht mehr dem Hash-Eintrag und wird
        /// so interpretiert, als hätte sich das GatePackage verändert. Das wäre eine Katastrophe,
        /// da weitere Knoten im Netz immer wieder verseuchte GatePackages herausbekommen, wann immer
        /// ein anderer Knoten sich einklinkt.
        /// </summary>
        private string _serialCache = "";

        /// <summary>
        /// Der eigentliche Name, unter dem ein Datenblock gehandelt wird.
        /// Innerhalb eines Bundles sollte dies ein Dateiname sein.
        /// </summary>
        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                // The value must not be null, because Contains is called on it before any check.
                // Empty names and names containing a NUL character are refused.
                if (value.Contains("\0") || value.Length == 0) throw new DalsanoException("Invalid package name");
                _name = value;
                // Every rename stamps the current UTC ticks and empties the serialization cache,
                // so a renamed package counts as changed.
                TimeStamp = DateTime.UtcNow.Ticks;
                _serialCache = "";
            }
        }

        /// <summary>
        /// Der Namensraum, in dem der Name des &uuml;bergebenen Datenblockes eindeutig
        /// sein soll. Außer in DalsanoUsers gibt es nur einen Namensraum innerhalb eines Pfads.
        /// </summary>
        public string Namespace
        {
            get
            {
                return _namespace;
            }
            set
            {
                // The same rule applies as for Name: non-null, non-empty, no NUL character.
                if (value.Contains("\0") || value.Length == 0) throw new DalsanoException("Invalid package namespace");
                _namespace = value;
                TimeStamp = DateTime.UtcNow.Ticks;
                _serialCache = "";
            }
        }

        /// <summary>
        /// Versionsnummer des Bundles.
        /// </summary>
        public int Version
        {
            get
            {
                return _version;
            }
            set
            {
                // A version change also counts as a change and restamps the package.
                _version = value;
                TimeStamp = DateTime.UtcNow.Ticks;
                _serialCache = "";
            }
        }

        /// <summary>
        /// Die eigentlichen Daten innerhalb eines GatePackage.
        /// Im Regelfalle wird hier der Datenblock innerhalb eines
        /// XmlDocuments enthalten sein, kann aber auch eine andere
        /// Form von Daten enthalten.
        /// Wird Data gesetzt, wird automatisch der MD5 - Wert neu
        /// berechnet und der Zeitstempel gesetzt. Die Versionsnummer mu&szlig;
        /// von außen gesetzt werden können, damit sich simultane Bundles
        /// auflösen lassen.
        /// </summary>
        public byte[] Data
        {
            get
            {
                return _data;
            }
            set
            {
                _data = value;
                // The hash is taken over the new bytes. A null value throws in ComputeHash, so an
                // empty array is used for "no data".
                MD5 = new MD5CryptoServiceProvider().ComputeHash(value);
                TimeStamp = DateTime.UtcNow.Ticks;
                _serialCache = "";
            }
        }

        /// <summary>
        /// A package counts as local until something sets this otherwise.
        /// </summary>
        private bool _isLocal = true;

        /// <summary>
        /// Gibt an, ob dieses GatePackage von einem anderen Knoten im DalsanoNet erkannt wird.
        /// </summary>
        public bool isLocal
        {
            get
            {
                return _isLocal;
            }
            set
            {
                _isLocal = value;
            }
        }

        /// <summary>
        /// MD5-Wert für die &uuml;bergebenen Daten. Wird automatisch berechnet, wenn Data gesetzt wird.
        /// </summary>
        public byte[] MD5;

        /// <summary>
        /// Vergleicht diesen Datenblock mit einem anderen, indem die Hash-Signaturen überprüft werden.
        /// </summary>
        /// <param name="gp">Das zu testende GatePackage, nur der MD5-Inhalt ist relevant</param>
        /// <returns>true, wenn das als Parameter übergebene GatePackage den selben Hash-Wert ermittelt wie dieses</returns>
        public bool matches(GatePackage gp)
        {
            // The comparison runs over the length of gp's hash. Both hashes must be set, and this
            // hash must be at least as long as gp's. An empty gp.MD5 gives true.
            int i = 0;
            for (i = 0; i < gp.MD5.Length; i++)
            {
                if (MD5[i] != gp.MD5[i]) return false;
            }
            return true;
        }

        /// <summary>
        /// Initializes a new instance of the GatePackage class, that is empty.
        /// </summary>
        public GatePackage()
        {
        }

        /// <summary>
        /// Initializes a new instance of the GatePackage class, that matches the given one.
        /// </summary>
        public GatePackage(GatePackage gp)
        {
            // The bytes and their hash go into new arrays so the copy does not share its buffers with gp.
            _data = new byte[gp._data.Length];
            gp._data.CopyTo(_data, 0);
            MD5 = (byte[])gp.MD5.Clone();
            Name = gp.Name;
            Namespace = gp.Namespace;
            isLocal = gp.isLocal;
            isOnline = gp.isOnline;
            Version = gp.Version;
            // The timestamp is copied last because the Name, Namespace and Version setters above
            // each overwrite it with the current time.
            TimeStamp = gp.TimeStamp;
        }

        /// <summary>
        /// Wandelt das Package in einen interfacefähigen String um
        /// </summary>
        /// <returns>Der String mit den Package-Werten</returns>
        public string serialize()
        {
            return serialize(this, true);
        }

        /// <summary>
        /// Wandelt das Package in eine interfacef&auml;higen String um.
        /// </summary>
        /// <param name="withData">Die Package-Daten als base64-String mitliefern, oder nicht</param>
        /// <returns>Der Daten-String</returns>
        public string serialize(bool withData)
        {
            return serialize(this, withData);
        }

        /// <summary>
        /// Wandelt das &uuml;bergebene Package in einen interfacef&auml;higen String um.
        /// </summary>
        /// <param name="wPackage">Das zu serialsierende Package</param>
        /// <param name="withData">true, wenn auch der Datenblock serialiert werden soll</param>
        /// <returns>Der Serialisierungs-String</returns>
        public static string serialize(GatePackage wPackage, bool withData)
        {
            // Only a serialization with data is cached, and it is reused until a setter or
            // clearSerialCache empties it. Changing TimeStamp, isLocal, isOnline or MD5 directly
            // does not empty the cache.
            if (withData && wPackage._serialCache.Length > 0) return wPackage._serialCache;

            // A null Data is replaced through the setter. That also hashes the empty array and
            // stamps a new TimeStamp before it is written out.
            if (wPackage.Data == null) wPackage.Data = new byte[0];

            // The header is seven CRLF-terminated lines: namespace, name, timestamp, isLocal,
            // isOnline, version and base64 hash. Base64 data follows, or nothing. The order must
            // match the indexes 0 to 7 used in deserialize.
            wPackage._serialCache = wPackage.Namespace + "\r\n" +
                                wPackage.Name + "\r\n" +
                                wPackage.TimeStamp.ToString() + "\r\n" +
                                wPackage.isLocal.ToString() + "\r\n" +
                                wPackage.isOnline.ToString() + "\r\n" +
                                wPackage.Version.ToString() + "\r\n" +
                                Convert.ToBase64String(wPackage.MD5) + "\r\n";
            if (withData)
            {
                wPackage._serialCache += Convert.ToBase64String(wPackage.Data);
                return wPackage._serialCache;
            }
            else
            {
                // The header-only string is returned but not kept, so a later call with data
                // cannot pick it up from the cache.
                string result = wPackage._serialCache;
                wPackage._serialCache = "";
                return result;
            }
        }

        /// <summary>
        /// Löscht den internen Cache einer serialisierten Instanz
        /// </summary>
        public void clearSerialCache()
        {
            _serialCache = "";
        }

        /// <summary>
        /// Erzeugt ein GatePackage aus dem übergebenen Serialisierungsstring
        /// </summary>
        /// <param name="InitValue">Der Serialisierungsstring</param>
        /// <returns>Das entsprechende GatePackage</returns>
        public static GatePackage deserialize(string InitValue)
        {
            // Any failure returns null instead of throwing. This covers a missing field, an
            // invalid name, an unparsable bool, int or long, and bad base64.
            GatePackage result = new GatePackage();

            try
            {
                string[] fields = InitValue.Split(new string[] { "\r\n" }, StringSplitOptions.None);
                result.Namespace = fields[0];
                result.Name = fields[1];
                result.isLocal = Boolean.Parse(fields[3]);
                result.isOnline = Boolean.Parse(fields[4]);
                result.Version = int.Parse(fields[5]);
                result.MD5 = Convert.FromBase64String(fields[6]);
                // The header ends in CRLF, so a string from serialize always has an eighth field.
                // It is empty when the package was serialized without data or with empty data.
                if (fields[7].Length > 0)
                {
                    // The field is written directly so the hash from field 6 is kept and the
                    // timestamp is not restamped.
                    result._data = Convert.FromBase64String(fields[7]);
                }
                else
                {
                    result._data = new byte[0];
                }
                // The timestamp is parsed last because the Namespace, Name and Version setters
                // above each stamp the current time.
                result.TimeStamp = long.Parse(fields[2]);

                return result;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Bestimmte Strings m&uuml;ssen vor der Verwendung aus Schnittstellen escapet werden, sonst bilden
        /// sie ein fehlerhaftes Bundel. diese Funktion kodiert einen String mit den angegebenen Zeichen-Replacements
        /// </summary>
        /// <param name="eChars">Ein String-Array, in dessen Elementen sich die zu kodierenden Strings befinden</param>
        /// <param name="eString">Der zu kodierende String</param>
        public static void escapeString(string[] eChars, ref string eString)
        {
            // Backslashes are doubled first so that the numbered escapes added below can be told
            // apart from literal backslashes. The i-th entry, counting from 1, becomes a backslash
            // followed by i. With eChars {"\r\n", ";"}, the text a;b becomes a\2b.
            eString = eString.Replace("\\", "\\\\");
            int i = 1;
            foreach (string chr in eChars)
            {
                eString = eString.Replace(chr, "\\" + i.ToString());
                i++;
            }
        }

        /// <summary>
        /// Bestimmte Strings m&uuml;ssen vor der Verwendung aus Schnittstellen escapet werden, sonst bilden
        /// sie ein fehlerhaftes Bundel. diese Funktion dekodiert einen String mit den angegebenen Zeichen-Replacements
        /// </summary>
        /// <param name="eChars">Ein String-Array, in dessen Elementen sich die dekodierten Strings befinden</param>
        /// <param name="eString">Der zu dekodierende String</param>
        public static void unescapeString(string[] eChars, ref string eString)
        {
            // A reversed copy of the caller's array is worked from the highest number down, so \12
            // is replaced before \1 could consume its prefix.
            eChars = (string[])eChars.Clone();
            Array.Reverse(eChars);
            // A doubled backslash is a literal one: the text between two of them is resolved on its
            // own, so a literal backslash followed by a digit is not read as a numbered escape.
            string[] parts = eString.Split(new string[] { "\\\\" }, StringSplitOptions.None);
            for (int p = 0; p < parts.Length; p++)
            {
                int i = eChars.Length;
                foreach (string chr in eChars)
                {
                    parts[p] = parts[p].Replace("\\" + i.ToString(), chr);
                    i--;
                }
            }
            // This undoes the first step of escapeString.
            eString = string.Join("\\", parts);
        }
    }
}

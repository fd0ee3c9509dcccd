/*
 * Holds the gate's settings as public fields, which an XmlSerializer writes and reads as gzipped
 * XML at a fixed path under the common application data folder. The public constructor with write
 * access calls init. init copies a deserialized copy over the defaults, taking strings and arrays
 * only where they are set, and clamps the flush interval. With write access, init then saves
 * straight back. save refuses to run without write access and retries opening the file. The
 * finalizer stamps DateClosed and saves once more, so an instance with write access writes the
 * file both at load and at collection.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.Security.Cryptography;
using System.IO.Compression;

namespace BelreVel
{
    [Serializable()]
    public class BelreVelConfig
    {
        public string GateName = "HdgProxy";
        public string RemotePort = "25652";
        public string LocalPort = "25652";
        /// <summary>
        /// Counted in Housekeeping passes of about one second each; init raises any value below 1
        /// to 1.
        /// </summary>
        public int MemoryFlushInterval = 60;
        /// <summary>
        /// When false, handle refuses an INIT_REMOTE request and drops the connection.
        /// </summary>
        public bool acceptRemoteIncoming = true;
        /// <summary>
        /// Both stamps are taken when the object is built; init keeps DateCreated from the file and
        /// sets DateOpened to the load time.
        /// </summary>
        public DateTime DateCreated = DateTime.Now;
        public DateTime DateOpened = DateTime.Now;
        /// <summary>
        /// Stays MinValue until the finalizer stamps it; init takes the stored value.
        /// </summary>
        public DateTime DateClosed = DateTime.MinValue;
        /// <summary>
        /// Private, so XmlSerializer leaves it out of the file.
        /// </summary>
        Rijndael RijndaelAlg = Rijndael.Create();

        /// <summary>
        /// Set by init; while it is null, save writes nothing.
        /// </summary>
        private string myPath = null;
        /// <summary>
        /// Only this flag lets save and the finalizer write; the parameterless constructor leaves
        /// it false.
        /// </summary>
        private bool allowDirectWriteAccess = false;

        /// <summary>
        /// While this is null or empty, openRemoteLinks opens no links.
        /// </summary>
        public string RemoteHost = null;

        public string RemoteSecurity = null;

        public GateMemoryManagement MemoryManagement = GateMemoryManagement.Volatile;

        /// <summary>
        /// When set, accepted connections are created with it and encrypted.
        /// </summary>
        public string LocalSecurity = null;

        public bool isPrivateProxy = false;

        public string[] ProductNamespaces;

        /// <summary>
        /// XmlSerializer builds instances through this constructor; such an instance reads no file,
        /// and it throws if save is called.
        /// </summary>
        public BelreVelConfig()
        {
        }

        public BelreVelConfig(bool allowDirectWriteAccess)
            : this(allowDirectWriteAccess, true)
        {
        }

        /// <summary>
        /// With doInit false, the instance is bare and reads no file; init uses one as a
        /// placeholder.
        /// </summary>
        private BelreVelConfig(bool allowDirectWriteAccess, bool doInit)
        {
            this.allowDirectWriteAccess = allowDirectWriteAccess;
            if (doInit == true)
                init(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\HdgProxy\\proxy_config.bin");
        }

        /// <summary>
        /// Runs on the finalizer thread at a time the GC picks, so DateClosed is stamped and saved
        /// only then; a save that fails here is dropped, as an exception would end the process.
        /// </summary>
        ~BelreVelConfig()
        {
            this.DateClosed = DateTime.Now;
            if (this.allowDirectWriteAccess == true)
            {
                try
                {
                    save();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// A missing or damaged file leaves the defaults, which write access then saves; a file that
        /// is there but cannot be opened throws and is not written.
        /// </summary>
        public void init(string path)
        {
            myPath = path;
            XmlSerializer mySerializer;

            try
            {
                mySerializer = new XmlSerializer(typeof(BelreVelConfig));
            }
            catch (Exception e)
            {
                throw new DalsanoException("mySerializer failed: " + e.ToString());
            }
            try
            {
                // Opened before the serializer is used, so a missing file is caught by the outer
                // catch.
                FileStream myFileStream = new FileStream(myPath, FileMode.Open, FileAccess.Read);
                GZipStream myGZipStream = new GZipStream(myFileStream, CompressionMode.Decompress);
                // Neither this placeholder nor the deserialized object has write access, so
                // neither of their finalizers ever saves.
                BelreVelConfig repl = new BelreVelConfig(false, false);
                try
                {
                    repl = (BelreVelConfig)mySerializer.Deserialize(myGZipStream);
                }
                catch (Exception e)
                {
                    // The file is closed first so that it can be moved aside, e.g.
                    // proxy_config.bin becomes proxy_config.bak. The throw in finally runs even if
                    // the move fails and replaces that error. As a DalsanoException, the outer
                    // catch swallows it, so the defaults stay and are saved over the bad file.
                    try
                    {
                        myFileStream.Close();
                    }
                    catch
                    {
                    }
                    try
                    {
                        File.Move(myPath, myPath.Replace(".bin", ".bak"));
                    }
                    finally
                    {
                        throw new DalsanoException("Bad config file: " + e.ToString());
                    }
                }
                myFileStream.Close();

                // Only non-null strings and arrays replace the current values; the value-type
                // fields below are taken as stored.
                if (repl.GateName != null)
                    this.GateName = repl.GateName;

                if (repl.RemoteHost != null)
                    this.RemoteHost = repl.RemoteHost;
                if (repl.RemotePort != null)
                    this.RemotePort = repl.RemotePort;
                if (repl.RemoteSecurity != null)
                    this.RemoteSecurity = repl.RemoteSecurity;

                if (repl.LocalPort != null)
                    this.LocalPort = repl.LocalPort;

                if (repl.ProductNamespaces != null)
                    this.ProductNamespaces = repl.ProductNamespaces;

                this.DateCreated = repl.DateCreated;
                this.DateClosed = repl.DateClosed;

                if (repl.LocalSecurity != null)
                    this.LocalSecurity = repl.LocalSecurity;
                this.acceptRemoteIncoming = repl.acceptRemoteIncoming;
                this.isPrivateProxy = repl.isPrivateProxy;
                this.MemoryManagement = repl.MemoryManagement;
                this.MemoryFlushInterval = repl.MemoryFlushInterval;
                // A flush interval of 0 or below becomes 1, e.g. -5 gives 1, so Housekeeping saves
                // memory at most on every pass.
                if (this.MemoryFlushInterval < 1)
                    this.MemoryFlushInterval = 1;

                this.DateOpened = DateTime.Now;
            }
            catch (Exception e)
            {
                // A missing file and any DalsanoException are swallowed here, leaving the
                // defaults; other errors while the file exists are rethrown.
                if (!(e is DalsanoException) && File.Exists(myPath))
                {
                    // Without a path no save, here or at finalization, writes over the file.
                    myPath = null;
                    throw new DalsanoException("Couldn't read config: " + e.Message, e);
                }
            }
            finally
            {
                // Runs even after a missing or damaged file, writing the defaults back to disk.
                if (this.allowDirectWriteAccess == true)
                {
                    save();
                }
            }
        }

        /// <summary>
        /// Writes this object as gzipped XML over myPath; it throws without write access and does
        /// nothing without a path.
        /// </summary>
        public void save()
        {
            if (this.allowDirectWriteAccess == false)
                throw new DalsanoException("Client tried to write config directly.");

            if (myPath != null)
            {
                XmlSerializer mySerializer;
                try
                {
                    mySerializer = new XmlSerializer(typeof(BelreVelConfig));
                }
                catch (Exception e)
                {
                    throw new DalsanoException("mySerializer failed: " + e.ToString());
                }
                FileStream myFileStream = null;
                int tries = 0;
                try
                {
                    // This always checks the fixed folder, whatever folder myPath names.
                    if (!Directory.Exists(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\HdgProxy"))
                    {
                        Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\HdgProxy");
                    }
                }
                catch (Exception e)
                {
                    throw new DalsanoException("Couldn't create Folder for saving config! " + e.ToString());
                }

                // Up to four attempts are made, one second apart. tries counts failures and is
                // reset to 0 on success, and the loop ends once it passes 3, e.g. four failures
                // leave tries at 4 and throw.
                do
                {
                    try
                    {
                        myFileStream = new FileStream(myPath, FileMode.Create, FileAccess.Write);
                        tries = 0;
                        break;
                    }
                    catch (Exception)
                    {
                        tries++;
                        System.Threading.Thread.Sleep(1000);
                    }
                } while (tries <= 3);

                if (tries > 0)
                    throw new DalsanoException(string.Format("Couldn't save config, retried {0} times!", tries));

                // Closing the gzip stream flushes its last compressed block into the file.
                GZipStream myGZipStream = new GZipStream(myFileStream, CompressionMode.Compress);
                mySerializer.Serialize(myGZipStream, this);

                myGZipStream.Close();
                myFileStream.Close();
            }
        }
    }
}

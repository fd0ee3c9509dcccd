/*
 * Runs one TCP link to the gate and the command protocol spoken over it. Commands are queued as
 * NUL-terminated items into a packet buffer, and sendEnd closes the packet into SendBuffer. Flush
 * writes everything queued as one datagram: an ASCII length, a NUL, the payload (encrypted when a
 * key exists), and two zero bytes. Read reverses this and also auto-flushes pending output
 * whenever no input is waiting. Callers hold TransactionLock across a command line, its items and
 * sendEnd so packets never interleave. With high security on, the IV is XOR-mixed with each
 * datagram's text: the client side after sending, the other side after reading.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.IO;

namespace BelreVel {
	public class GateConnection {
		/// <summary>
		/// IDs currently held by live instances; the constructor and the finalizer lock this list
		/// itself while changing it.
		/// </summary>
		private static List<int> _GateConnectionNumbers = new List<int>();
		/// <summary>
		/// Last ID handed out; it is only ever incremented, skipping numbers still registered.
		/// </summary>
		private static int iConnectionIDCounter = 0;
		public int ID;

		public static TimeSpan TimeStampFuzziness = new TimeSpan( 0, 0, 20 );

		/// <summary>
		/// When set, Read sends a "." keep-alive after a long idle stretch, and setConfig and
		/// putRemoteStatus return without sending anything.
		/// </summary>
		public bool isRemote;
		public IPEndPoint IpAndPort;
		public string Product = "";
		public TcpClient _Client;
		/// <summary>
		/// Setting null flushes queued output and closes the socket under TransactionLock. Setting
		/// a client configures it: timeouts of 0 mean no timeout, Nagle is disabled, and linger is
		/// 1 second.
		/// </summary>
		public TcpClient Client {
			get { return _Client; }
			set {
				if (value == null) {	// Close the TcpClient
					lock (TransactionLock) {
						if (_Client == null) return;	// Already closed
						// Queued datagrams must be written before the socket closes, or they are
						// lost.
						if (isConnected) Flush();
						try {
							_Client.Client.Close();
							_Client.Close();
						}
						finally { _Client = null; }
					}
				}
				else {
					_Client = value;
					_Client.ReceiveTimeout = 0;
					_Client.SendTimeout = 0;
					_Client.NoDelay = true;
					_Client.LingerState = new LingerOption( true, 1 );		// Software will wait maximum of 1 second on client.Close() to transmit unsent (pending) packages before automatic Socket closing
				}
			}
		}
		/// <summary>
		/// Only tells whether a TcpClient is held, not whether the peer is still there; GetStream
		/// performs that liveness check.
		/// </summary>
		public bool isConnected { get { return Client != null; } }
		public GateConnectionReceiver Receiver;
		/// <summary>
		/// Keyed by namespace, then by package name; knowsPackage reads it.
		/// </summary>
		public Dictionary<String, Dictionary<string, GatePackage>> KnownPackages =
			new Dictionary<string, Dictionary<string,GatePackage>>();
		private bool _highSecurity;
		/// <summary>
		/// Enabling on a client sends HS through enableHighSecurity; otherwise it only sets the
		/// flag. Disabling is a no-op while off and throws while on.
		/// </summary>
		public bool HighSecurity {
			get { return _highSecurity; }
			set {
				if (value == true) {
					if( _isClient )	enableHighSecurity();
					else _highSecurity = true;
				}
				else {
					if( _highSecurity == true ) throw new DalsanoException( "Disabling HighSecurity while connected is not allowed." );
				}
			}
		}
		/// <summary>
		/// Serializes packet building, Flush, Read and closing the client. Monitor locks are
		/// reentrant, so the Client setter can lock it again from inside disconnect.
		/// </summary>
		private object TransactionLock = new object();
		/// <summary>
		/// A single Rijndael instance supplies both the encryptor and the decryptor; its default
		/// block size is 128 bits.
		/// </summary>
		Rijndael myEncryptor = Rijndael.Create();
		/// <summary>
		/// A null cryptoKey means datagrams travel as plain ASCII.
		/// </summary>
		byte[] cryptoKey;
		byte[] cryptoIV;
		/// <summary>
		/// SendBuffer holds completed packets waiting for Flush, and SendBufferPacket holds the
		/// items of the packet being built.
		/// </summary>
		StringBuilder SendBuffer = new StringBuilder();
		StringBuilder SendBufferPacket = new StringBuilder();
		/// <summary>
		/// Flush raises the socket send buffer only while a datagram is below this bound; Read
		/// shrinks it back to the minimum when idle.
		/// </summary>
		int SendBufferSizeMax = 128 * 1024 * 1024;	// 128 MB
		int SendBufferSizeMin = 16 * 1024;					// 16 KB
		/// <summary>
		/// Last namespace list given to setNamespaces; addNamespaces compares new names against it.
		/// </summary>
		public List<string> NamespaceList;
		private bool _isActionHandler;
		/// <summary>
		/// Can change only while false: once it is true, any set throws, even setting true again.
		/// </summary>
		public bool isActionHandler {
			get { return _isActionHandler; }
			set {
				if( _isActionHandler == false ) {
					_isActionHandler = value;
				} else {
					throw new DalsanoException("isActionHandler is locked once it has been set. To reset an ActionHandler, call disconnect() and reconnect.");
				}
			}
		}
		private bool _isClient;
		public long RemoteTimeDelta;
		/// <summary>
		/// Counts consecutive empty Read polls on a remote link. With a 10 ms sleep and a maximum
		/// of 1000, a keep-alive goes out after 1001 empty polls, roughly ten seconds.
		/// </summary>
		private int IdleCount;
		private int IdleCountMax = 1000;
		private int ReadSleepTime = 10;
		/// <summary>
		/// Shared secret; enableEncryption repeats it up to one cipher block and uses the result.
		/// </summary>
		private string mySecurity;

		// Needed for sending empty end-of-stream bytes
		private byte[] DZT = new byte[2];

		// Destructor
		~GateConnection() {
			// Frees this instance's ID so later constructors can reuse the number.
			lock( _GateConnectionNumbers ) {
				if( _GateConnectionNumbers.Contains( ID ) ) _GateConnectionNumbers.Remove( ID );
			}
		}


		/// <summary>
		/// Creates a connection, optionally connecting to the given endpoint
		/// </summary>
		public GateConnection( IPEndPoint IpAndPort, GateConnectionReceiver ReceiverCallback, bool doConnect ) : this(IpAndPort, ReceiverCallback, doConnect, "") {
		}
		/// <summary>
		/// Allocates an ID, and when doConnect is set creates a client matching the endpoint's
		/// address family (IPv4 when the endpoint is null) and connects synchronously. Encryption
		/// is derived only when a secret is given and a client exists. The receiver callback starts
		/// last, so it sees a connected, crypto-ready instance.
		/// </summary>
		public GateConnection( IPEndPoint IpAndPort, GateConnectionReceiver ReceiverCallback, bool doConnect, string Security ) {
			// Find an empty ID
			lock( _GateConnectionNumbers ) {
				// Example: the counter is 3 and IDs 4 and 5 are registered; it advances to 4, 5, 6
				// and takes 6.
				do { iConnectionIDCounter++; }
				while(_GateConnectionNumbers.Contains( iConnectionIDCounter ) );					

				ID = iConnectionIDCounter;
				_GateConnectionNumbers.Add( iConnectionIDCounter );
			}

			this.IpAndPort = IpAndPort;
			Receiver = ReceiverCallback;
			NamespaceList = new List<string>();

			if( doConnect ) {
				// Assigning through the property applies the socket options from the setter.
				if( Client == null ) Client = new TcpClient( IpAndPort != null ? IpAndPort.AddressFamily : System.Net.Sockets.AddressFamily.InterNetwork );
				_isClient = true;
				Client.Connect( IpAndPort );
			}

			// Without a connection, the secret is only stored, so enableEncryption can be called
			// later.
			if( Security != "" && Security != null ) {
				mySecurity = Security;
				if( Client != null ) {
					if( !enableEncryption() ) throw new DalsanoException( "Encryption of network stream failed" );
				}
			}

			Receiver.BeginInvoke( this, null, null );
		}

		/// <summary>
		/// Constructor used by GateClient
		/// Connects to the BelreVel forwarder and authenticates the product
		/// </summary>
		public GateConnection( IPEndPoint IpAndPort, GateConnectionReceiver ReceiverCallback, string Product, bool receiveActions, ref List<string> CustomNamespaceList )
			: this( IpAndPort, ReceiverCallback, Product, receiveActions, ref CustomNamespaceList, ""  ) {
		}
		/// <summary>
		/// Connects and authenticates through the chained constructors, then adopts the caller's
		/// list object as NamespaceList.
		/// </summary>
		public GateConnection( IPEndPoint IpAndPort, GateConnectionReceiver ReceiverCallback, string Product, bool receiveActions, ref List<string> CustomNamespaceList, string Security )
			: this(IpAndPort, ReceiverCallback, Product, receiveActions, Security) {
			NamespaceList = CustomNamespaceList;
		}
		/// <summary>
		/// Queues AUTHFORACTIONS or AUTH plus the product name as the first packet; the next Flush
		/// writes it, for example Read's auto-flush.
		/// </summary>
		public GateConnection( IPEndPoint IpAndPort, GateConnectionReceiver ReceiverCallback, string Product, bool receiveActions, string Security )
			: this(IpAndPort, ReceiverCallback, true, Security) {
			lock( TransactionLock ) {
				if( receiveActions == true ) {
					// Writes the backing field directly, bypassing the set-once check of
					// isActionHandler.
					_isActionHandler = true;
					sendString( "AUTHFORACTIONS " + Product );
				} else {
					_isActionHandler = false;
					sendString( "AUTH " + Product );
				}
				sendEnd();
			}
		}

		/// <summary>
		/// Throws if called twice and returns false when there is no secret. Example: secret "abc"
		/// doubles to 6, 12, then 24 chars, and its first 16 ASCII bytes become the IV. The key is
		/// the same array, so whatever modifyIV changes also changes the key.
		/// </summary>
		public bool enableEncryption() {
			if( cryptoKey != null) throw new DalsanoException( "Cryptos already initialized!" );
			if( mySecurity != null ) {
				int BlockSizeAsBytes = myEncryptor.BlockSize / 8; // BlockSize = 128 Bit = 16 Byte
				while( mySecurity.Length < BlockSizeAsBytes ) {
					mySecurity += mySecurity;
				}

				// For the first key, take the first BlockSize chars of the security string
				cryptoIV = Encoding.ASCII.GetBytes(mySecurity.Substring(0, myEncryptor.BlockSize / 8));
				cryptoKey = cryptoIV;

				return true;
			} else {
				return false;
			}

		}

		/// <summary>
		/// HS is flushed while the flag is still off, so that datagram leaves under the unchanged
		/// IV; every later datagram then mixes the IV.
		/// </summary>
		public void enableHighSecurity() {
			if( HighSecurity == true ) return;
			lock( TransactionLock ) {
				sendString( "HS" );
				sendEnd();
				Flush();	// The HS datagram goes out with the IV that the gate still uses
				_highSecurity = true;
			}
		}
		/// <summary>
		/// XORs each IV byte with seed bytes, starting at the seed's middle and wrapping. Example:
		/// seed "ABCD" starts at index 2, so IV[0]^='C', IV[1]^='D', IV[2]^='A', IV[3]^='B', and so
		/// on.
		/// </summary>
		private void modifyIV( string seed, ref byte[] IV ) {
			if( _highSecurity == false ) return;
			byte[] seedBytes = Encoding.ASCII.GetBytes( seed );
			int SeedIndex = seedBytes.Length / 2;
			for( int i = 0; i < IV.Length; i++ ) {
				IV[i] = (byte)( IV[i] ^ seedBytes[SeedIndex++] );
				if( SeedIndex >= seed.Length ) SeedIndex = 0;
			}
		}

		/// <summary>
		/// Returns null when there is no client, the socket is not connected, the peer has closed,
		/// or any exception occurs.
		/// </summary>
		public NetworkStream GetStream() {
			if( Client == null || !Client.Connected ) return null;
			NetworkStream Stream;
			try {
				// A poll that reports readable while no bytes are available signals that the peer
				// shut the connection down.
				if( Client.Client.Poll( 0, SelectMode.SelectRead ) && Client.Available == 0 ) return null;	// Closed by the peer
				Stream = Client.GetStream();
			} catch { //catches all, not just Exception
				return null;
			}
			return Stream;
		}

		/// <summary>
		/// Sends DISCONNECT on a best-effort basis; clearing Client then flushes that packet and
		/// closes the socket.
		/// </summary>
		public void disconnect() {
			if( isConnected == false ) {
				Client = null;
				return;
			}
			lock( TransactionLock ) {
				try {
					sendString( "DISCONNECT" );
					sendEnd();
				}
				catch {}
				Client = null;
			}
		}

		/// <summary>
		/// Tells the gate RECONNECT and closes this socket; a new connection needs a new instance.
		/// </summary>
		public void reconnect() {
			if( isConnected == false ) {
				Client = null;
				return;
			}
			lock( TransactionLock ) {
				try {
					sendString( "RECONNECT" );
					sendEnd();
				}
				catch {}
				Client = null;
			}
		}


		/// <summary>
		/// Read the next datagram
		/// Extends NetworkData
		/// </summary>
		/// <param name="NetworkData"></param>
		/// <returns></returns>
		public int Read( ref String NetworkData ) {
			// Appends one datagram's text to NetworkData and returns its new length. Returns 0
			// after a short sleep when nothing is waiting.
			int DgSize = 0;

			// Get a new packet!
			MemoryStream maStrm = new MemoryStream();

			lock( TransactionLock ) {
				try {
					// A null stream raises a NullReferenceException here, which is rethrown as
					// "Connection lost.".
					if( !this.GetStream().DataAvailable ) {
						Flush();				// Auto-flush
						if( isRemote ) IdleCount++;
						if( isRemote && IdleCount > IdleCountMax ) {
							sendString( "." );
							sendEnd();
							IdleCount = 0;
						}
						// Idle time shrinks the socket send buffer back to 16 KB; Flush grows it
						// for large datagrams.
						Client.SendBufferSize = SendBufferSizeMin;

						System.Threading.Thread.Sleep( ReadSleepTime );
						return 0;
					}
				}
				catch (Exception ex) {
					throw new DalsanoException( "Connection lost.", ex );
				}

				byte[] sBuff = new byte[Client.ReceiveBufferSize];
				string DgSizeString = "";
				byte[] dBuff = new byte[1];

				try {
					// 1) Read sizes of next datagram
					// 2) Read datagram
					// 3) read end ( "ZT" )
					while( DgSize == 0 || maStrm.Length < DgSize ) {

						// Get Size			
						if( DgSize == 0 ) {
							// Reads the header one byte at a time until a NUL, sleeping on
							// zero-byte reads. Example: bytes '1','2','8',0 give DgSize 128.
							while( true ) {
								int DSconv = GetStream().Read( dBuff, 0, 1 );
								if( DSconv == 0 ) System.Threading.Thread.Sleep(ReadSleepTime);
								else if( dBuff[0] == 0 ) break;
								else DgSizeString += Encoding.ASCII.GetString( dBuff );
							}
							// Non-digit headers make int.Parse throw; the catch below wraps that
							// as a lost connection.
							DgSize = int.Parse( DgSizeString );
							if( DgSize == 0 ) throw new DalsanoException( "Bad size header for network datagram" );
						}

						// Read data
						int NumBytesRead = GetStream().Read( sBuff, 0, (int)Math.Min( (DgSize - maStrm.Length), Client.ReceiveBufferSize ) );
						maStrm.Write( sBuff, 0, NumBytesRead );
					}

					//Remove the DZT
					int ZcountB = 2;
					// Each datagram must end with exactly two zero bytes; anything else throws.
					while( ZcountB > 0 ) {
						if( !GetStream().DataAvailable ) {
							System.Threading.Thread.Sleep( ReadSleepTime );
							continue;
						}
						int NumBytesRead = GetStream().Read( sBuff, 0, 1 );
						ZcountB--;
						if( sBuff[0] != 0 ) {
							throw new DalsanoException( "Connection packet is not terminated with DZT" );
						}
					}
				}
				catch (Exception ex) {
					throw new DalsanoException( "Connection lost", ex );
				}
			}
			// Rewinds the stream so the decryptor or GetBuffer reads from the start.
			maStrm.Position = 0;


			if( cryptoKey == null ) {						// DO NOT ENCRYPT/DECRYPT: Send Data
				// GetBuffer can be longer than the data, so only Length bytes are decoded.
				NetworkData += Encoding.ASCII.GetString( maStrm.GetBuffer(), 0, (int)maStrm.Length );
			} else {								// ENCRYPT/DECRYPT: Build the Connection Stream
				CryptoStream CStream; 
				lock( cryptoIV ) {
					CStream = new CryptoStream( maStrm, myEncryptor.CreateDecryptor( cryptoKey, cryptoIV ), CryptoStreamMode.Read );

					// Now, process data
					byte[] CSBuffer = new byte[DgSize];
					int NumBytesRead;
					string Datagram = "";	// This datagram's text: it extends NetworkData and seeds the IV
					while( (NumBytesRead = CStream.Read(CSBuffer, 0, (int)DgSize - Datagram.Length)) > 0) {
						Datagram += Encoding.ASCII.GetString( CSBuffer, 0, NumBytesRead );
					}
					NetworkData += Datagram;

					// The non-client side advances its IV after each received datagram, mirroring
					// the client's advance after each send.
					if( !_isClient ) modifyIV( Datagram, ref cryptoIV );
				}
			}

			return NetworkData.Length;
		}

		#region Package Functions
		/// <summary>
		/// Sends every queued packet as a single datagram. Returns false when nothing is queued or
		/// the write throws; in both cases the queued text is already cleared. Example: 40 payload
		/// bytes give the header "40\0", so 45 bytes go out.
		/// </summary>
		private bool Flush() {
			Stream stream;
			
			stream = GetStream();

			// Get packets that fit into the Buffer
			// Send
			String sBuff;
			if( SendBuffer.Length > 0 ) {
				sBuff = SendBuffer.ToString();
				SendBuffer.Length = 0;
			} else return false;

			// Encrypt packet and get sending stream
			MemoryStream EStrm = new MemoryStream();
			CryptoStream CStream = new CryptoStream( EStrm, myEncryptor.CreateEncryptor( cryptoKey, cryptoIV ), CryptoStreamMode.Write );

			byte[] bStr;
			if( cryptoKey == null ) bStr = Encoding.ASCII.GetBytes( sBuff.ToString() );
			else {
				// ASCII encoding means the byte count equals sBuff.Length.
				CStream.Write( Encoding.ASCII.GetBytes( sBuff ), 0, sBuff.Length );
				CStream.FlushFinalBlock();
				CStream.Close();
				bStr = EStrm.ToArray();
				EStrm.Close();
			}

			String dgAsStr = bStr.Length.ToString() + "\0";

			// Calculate packet size
			int dgFlushed = dgAsStr.Length + bStr.Length + DZT.Length;
			// The socket buffer grows to hold a whole datagram, but only below 128 MB.
			if( Client.SendBufferSize < dgFlushed && dgFlushed < SendBufferSizeMax ) {
				Client.SendBufferSize = dgFlushed;
			}

			try {
				stream.Write( Encoding.ASCII.GetBytes( dgAsStr ), 0, dgAsStr.Length );
				stream.Write( bStr, 0, bStr.Length );
				stream.Write( DZT, 0, 2 );	// Sending 2 bytes marks the end of this datagram on the receiving end
				stream.Flush();
			}
			catch( Exception ) {
				return false;
			}

			// The IV advances only after a successful write, using the plaintext the peer will
			// decode.
			if( _isClient ) modifyIV( sBuff, ref cryptoIV );

			SendBuffer.Length = 0;
			return true;
		}

		/// <summary>
		/// Any send resets the idle counter, so a keep-alive follows only true silence.
		/// </summary>
		private void sendString( string str ) {
			if( Client == null ) throw new DalsanoException( "GateClient not connected to BelreVel." );
			IdleCount = 0;
			sendString( str, Client );
		}
		/// <summary>
		/// The TcpClient argument only passes through; all output collects in the shared SendBuffer
		/// and goes out on this instance's own stream.
		/// </summary>
		private void sendString( string str, TcpClient Client ) {

			// An empty string closes the packet, which adds one more NUL. Example: items "GET 1 t"
			// and "x" become "GET 1 t\0x\0\0". If the builder exceeds its capacity, the packet is
			// dropped and the connection closed.
			if( str.Length == 0 ) {
				try {
					SendBuffer.AppendFormat( "{0}\0", SendBufferPacket );
				}
				catch( ArgumentOutOfRangeException e ) {
					SendBufferPacket.Length = 0;
					disconnect();
					throw new DalsanoException( "Send buffer overfilled.", e );
				}
				SendBufferPacket.Length = 0;
				return;
			}
			try {
				// Items must not contain NUL themselves, because NUL separates items on the wire.
				SendBufferPacket.AppendFormat( "{0}\0", str );
			}
			catch( ArgumentOutOfRangeException e ) {
				SendBufferPacket.Length = 0;
				disconnect();
				throw new DalsanoException( "Send buffer overfilled.", e );
			}
		}

		private void sendEnd() {
			if( Client == null ) throw new DalsanoException( "GateClient not connected to BelreVel." );
			sendEnd( Client );
		}
		private void sendEnd( TcpClient Client ) {
			sendString( "", Client );
		}

		/// <summary>
		/// Queues TERMINATE as its own packet.
		/// </summary>
		public void shutGate() {
			lock( TransactionLock ) {
				sendString( "TERMINATE" );
				sendEnd();
			}
		}

		/// <summary>
		/// Queues INIT_REMOTE; throws when no client is held.
		/// </summary>
		public void initRemote() {
			if( Client == null ) {
				if( Client == null ) throw new DalsanoException( "GateClient not connected to BelreVel." );
				Client = Client;
			}
			lock( TransactionLock ) {
				sendString( "INIT_REMOTE", Client );
				sendEnd( Client );
			}
		}

		/// <summary>
		/// Queues "GET count ticks" followed by each package serialized with false. A null Client
		/// argument falls back to this instance's client.
		/// </summary>
		public void queryPackages( List<GatePackage> PackageList, TcpClient Client ) {

			// Do nothing with an empty list
			if( PackageList.Count == 0 ) return;

			if( Client == null ) {
				if( this.Client == null ) throw new DalsanoException( "GateClient not connected to BelreVel." );
				Client = this.Client;
			}
			lock( TransactionLock ) {
				// Ticks are UTC in 100-nanosecond units, stamping the request time.
				sendString( "GET " + PackageList.Count.ToString() + " " + DateTime.UtcNow.Ticks.ToString(), Client );
				foreach( GatePackage qPack in PackageList ) {
					sendString( qPack.serialize( false ), Client );
				}
				sendEnd( Client );
			}
		}

		public void headPackages( List<GatePackage> PackageList, TcpClient Client ) {

			// Do nothing with an empty list
			if( PackageList.Count == 0 ) return;

			if( Client == null ) {
				if( this.Client == null ) throw new DalsanoException( "GateClient not connected to BelreVel." );
				Client = this.Client;
			}
			lock( TransactionLock ) {
				sendString( "HEAD " + PackageList.Count.ToString() + " " + DateTime.UtcNow.Ticks.ToString(), Client );
				foreach( GatePackage qPack in PackageList ) {
					sendString( qPack.serialize( false ), Client );
				}
				sendEnd( Client );
			}
		}

		public void putPackages( List<GatePackage> PackageList, TcpClient Client) {
			putPackages( PackageList, Client, false ); 
		}

		public void putPackagesEcholess( List<GatePackage> PackageList, TcpClient Client ) {
			putPackages( PackageList, Client, true );
		}

		/// <summary>
		/// Splits the list into PUT batches. Each package counts its serialized length plus one
		/// separator, and a batch is sent once the total plus 100 would exceed SendBuffer's maximum
		/// capacity.
		/// </summary>
		public void putPackages(List<GatePackage> PackageList, TcpClient Client, bool echoless) {

			// Do nothing with an empty list
			if( PackageList == null || PackageList.Count == 0 ) return;

			//Write down all packages we want to put for the eventual exception
			List<GatePackage> WritedPackages = new List<GatePackage>();
			int packageBufferSize = 0;
			foreach (GatePackage iterPack in PackageList) {
				packageBufferSize += iterPack.serialize().Length;
				packageBufferSize += 1;

				//Determines when we start to send the buffer. Could be changed if too much is buffered
				//+100 to have a little extra buffer (in Bytes)
				if (packageBufferSize+100 > SendBuffer.MaxCapacity) {
					// When the first package alone crosses the limit, the batch is empty and
					// _putPackages returns at once.
					_putPackages(WritedPackages, Client, echoless);

					WritedPackages.Clear();
					packageBufferSize = 0;
				}
				WritedPackages.Add(iterPack); //add this package anyway
			}
			_putPackages(WritedPackages, Client, echoless); //Write remaining package in buffer. (This will be all packages
															//if they do not lead to a fill of the buffer)
		}

		/// <summary>
		/// Send Packages to the Store
		/// </summary>
		/// <param name="PackageList"></param>
		/// <param name="Client"></param>
		private void _putPackages(List<GatePackage> PackageList, TcpClient Client, bool echoless) { 

			// Do nothing with an empty list
			if( PackageList.Count == 0 ) return;

			if( Client == null ) {
				if( this.Client == null ) throw new DalsanoException( "GateClient not connected to BelreVel." );
				Client = this.Client;
			}
			lock( TransactionLock ) {
				// The echoless variant only changes the command word.
				if( !echoless ) {
					sendString( "PUT " + PackageList.Count.ToString(), Client );
				}
				else {
					sendString( "PUT_ECHOLESS " + PackageList.Count.ToString(), Client );
				}
				foreach( GatePackage Package in PackageList ) {
					sendString( Package.serialize(), Client );
					// The serialized form is cleared right after it is queued.
					Package.clearSerialCache();
				}
				sendEnd( Client );
			}
		}

		/// <summary>
		/// Wraps one package into a list for sendActions.
		/// </summary>
		public void sendAction( String ActionString, GatePackage Package, TcpClient Client ) {
			List<GatePackage> PackageList = new List<GatePackage>(1);
			PackageList.Add( Package );
			sendActions( ActionString, PackageList, Client );
		}
		/// <summary>
		/// Send an Action to the Store + cluster
		/// </summary>
		/// <param name="PackageList"></param>
		/// <param name="Client"></param>
		public void sendActions( String ActionString, List<GatePackage> PackageList, TcpClient Client ) {

			// Do nothing with empty list
			if( PackageList.Count == 0 || ActionString.Length == 0 ) return;

			// Do nothing with an empty list
			if( PackageList.Count == 0 ) return;

			if( Client == null ) {
				if( this.Client == null ) throw new DalsanoException( "GateClient not connected to BelreVel." );
				Client = this.Client;
			}
			lock( TransactionLock ) {
				// Header is "ACTION count ticks action", followed by the packages serialized with
				// false; an empty action string returns earlier without sending.
				sendString( "ACTION " + PackageList.Count.ToString() + " "+DateTime.UtcNow.Ticks.ToString() + " " + ActionString, Client );
				foreach( GatePackage Package in PackageList ) {
					sendString( Package.serialize( false ), Client );
				}
				sendEnd( Client );
			}
		}

		/// <summary>
		/// Throws on an empty name and returns early when it equals Product; the Product field
		/// itself is not assigned here.
		/// </summary>
		public void renameProduct( String ProductNew, TcpClient Client ) {
			if( ProductNew.Length == 0 ) throw new DalsanoException( "Caller sets empty product name: ignored!" );
			if( ProductNew == Product ) return;
			if( Client == null ) {
				if( this.Client == null ) throw new DalsanoException( "GateClient not connected to BelreVel." );
				Client = this.Client;
			}
			lock( TransactionLock ) {
				sendString( "RENAMEPRODUCT " + ProductNew );
				sendEnd( Client );
			}
		}

		/// <summary>
		/// Add namespaces to the record and send the resulting list. Does not cleanup before.
		/// </summary>
		/// <returns>Number of really added, new namespaces</returns>
		public int addNamespaces(List<String> newNamespaces ) {
			// Example: the stored list is {a,b} and new names are {b,c}; c is added, {a,b,c} is
			// sent, and 1 is returned. With an empty stored list, the new list is sent as-is and
			// its pre-filter count is returned. Duplicates inside newNamespaces are kept.
			if( newNamespaces.Count == 0 ) return 0;
			int addCounter = 0;
			// setNamespaces locks this instance again; Monitor reentrancy allows that.
			lock( this ) {
				if( NamespaceList.Count != 0 ) {
					List<string> subList = new List<string>();
					foreach( string str in newNamespaces ) {
						if( !NamespaceList.Contains( str ) ) subList.Add( str );
					}
					if( subList.Count > 0 ) {
						NamespaceList.AddRange( subList );
						setNamespaces( NamespaceList, null );
						addCounter = subList.Count;
					}
				} else {
					setNamespaces( newNamespaces, null );
					addCounter = newNamespaces.Count;
				}
			}
			return addCounter;
		}

		public void setNamespaces( List<String> NsList, TcpClient Client ) {

			// Cleanup, remove empty namespaces
			lock( this ) {
				// Filters the caller's list in place, removing empty names, names containing NUL
				// and "_gui_". An empty result returns without sending anything.
				NsList.RemoveAll( smatch => smatch.Length == 0 || smatch.Contains( "\0" ) || smatch=="_gui_" );
				if( NsList.Count == 0 )	return;
				// NamespaceList now refers to the caller's list object, not a copy.
				NamespaceList = NsList;
			}

			if( Client == null ) {
				if( this.Client == null ) throw new DalsanoException( "GateClient not connected to BelreVel." );
				Client = this.Client;
			}

			// Make a copy of the NsList
			List<String> NsListSend = new List<string>( NsList );						

			lock( TransactionLock ) {
				// Sends the filtered count, so the header matches the names that follow.
				sendString( "SETNS " + NsListSend.Count.ToString() );
				foreach( String str in NsListSend ) {
					sendString( str, Client );
				}
				sendEnd( Client );
			}
		}

		/// <summary>
		/// SET_CONFIG announces ten key=value lines, so adding a field requires changing that
		/// count. Values use their default string form, except MemoryManagement, which is sent as
		/// an integer.
		/// </summary>
		public void setConfig( BelreVelConfig Config, TcpClient Client ) {
			// Do nothing if no config is provided
			if( Config == null ) return;

			// Do nothing if remote end
			if( isRemote ) return;

			if( Client == null ) {
				if( this.Client == null ) throw new DalsanoException( "GateClient not connected to BelreVel." );
				Client = this.Client;
			}

			lock( TransactionLock ) {
				sendString( "SET_CONFIG 10" );
				sendString( String.Format( "acceptRemoteIncoming={0}", Config.acceptRemoteIncoming ) );
				sendString( String.Format( "GateName={0}", Config.GateName ) );
				sendString( String.Format( "isPrivateProxy={0}", Config.isPrivateProxy ) );
				sendString( String.Format( "LocalPort={0}", Config.LocalPort ) );
				sendString( String.Format( "LocalSecurity={0}", Config.LocalSecurity ) );
				sendString( String.Format( "MemoryFlushInterval={0}", Config.MemoryFlushInterval ) );
				sendString( String.Format( "MemoryManagement={0}", ((int)Config.MemoryManagement).ToString() ) );
				sendString( String.Format( "RemoteHost={0}", Config.RemoteHost ) );
				sendString( String.Format( "RemotePort={0}", Config.RemotePort ) );
				sendString( String.Format( "RemoteSecurity={0}", Config.RemoteSecurity ) );
				sendEnd( Client );
			}
		}

		/// <summary>
		/// Only RemoteEstablished and RemoteClosed are sent; any other state throws, unless the
		/// instance is remote, which returns first.
		/// </summary>
		public void putRemoteStatus( BelreVelConnectionState status, TcpClient Client ) {
			if( isRemote ) return;
			switch( status ) {
				case BelreVelConnectionState.RemoteEstablished:
				case BelreVelConnectionState.RemoteClosed:
					if( Client == null ) {
						if( this.Client == null ) throw new DalsanoException( "GateClient not connected to BelreVel." );
						Client = this.Client;
					}
					lock( TransactionLock ) {
						sendString( "PUT_REMOTE_STATUS " + ((int)status).ToString() );
						sendEnd( Client );
					}
					break;

				default:
					throw new DalsanoException( "Invalid remote status." );
			}
		}

		/// <summary>
		/// Delete packages on the BelreVel
		/// </summary>
		/// <param name="PackageList">The Packages to delete on the BelreVel</param>
		/// <exception cref="DalsanoException">Throws an DalsanoException if the connection is not established</exception>
		public void delPackages(List<GatePackage> PackageList, TcpClient Client) {
			delPackages( PackageList, Client, false );
		}

		public void delPackagesEcholess( List<GatePackage> PackageList, TcpClient Client ) {
			delPackages( PackageList, Client, true );
		}

		/// <summary>
		/// Queues DEL or DEL_ECHOLESS with count and UTC ticks, then the packages serialized with
		/// false.
		/// </summary>
		public void delPackages( List<GatePackage> PackageList, TcpClient Client, bool echoless ) {

			// Do nothing with an empty list
			if( PackageList.Count == 0 ) return;

			if( Client == null ) {
				if( this.Client == null ) throw new DalsanoException( "GateClient not connected to BelreVel." );
				Client = this.Client;
			}
			lock( TransactionLock ) {
				if (echoless) {
					sendString("DEL_ECHOLESS " + PackageList.Count.ToString()+ " " + DateTime.UtcNow.Ticks);
                } else {
					sendString( "DEL " + PackageList.Count.ToString() + " " + DateTime.UtcNow.Ticks );
				}
				foreach( GatePackage Package in PackageList ) {
					sendString( Package.serialize( false ), Client );
				}
				sendEnd( Client );
			}
		}

		/// <summary>
		/// Filtering happens after the early return, so a list of only invalid names still sends
		/// "DELNS 0".
		/// </summary>
		public void delNamespaces( List<String> NsList, TcpClient Client ) {
			if( NsList.Count == 0 ) return;
			if( Client == null ) {
				if( this.Client == null ) throw new DalsanoException( "GateClient not connected to BelreVel." );
				Client = this.Client;
			}

			NsList.RemoveAll( smatch => smatch.Length == 0 || smatch.Contains( "\0" ));
			lock( TransactionLock ) {
				sendString( "DELNS " + NsList.Count.ToString() );
				foreach( String str in NsList ) {
					sendString( str, Client );
				}
				sendEnd( Client );
			}
		}

		/// <summary>
		/// Two-level lookup; true only when both the namespace and the name are known.
		/// </summary>
		public bool knowsPackage( string Namespace, string Name ) {
			if( KnownPackages.ContainsKey( Namespace ) ) {
				if( KnownPackages[Namespace].ContainsKey( Name ) ) return true;
			}
			return false;
		}

		#endregion
	}
}

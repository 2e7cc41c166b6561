// Stand-in for SQL Server: a TDS server on 127.0.0.1 playing one node's SQL Server (see ../../../shared/tds-notes.md).
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace SqlServerStandIn
{
    public sealed class StandInServer : IDisposable
    {
        /// <summary>
        /// Replies are always cut into packets of at most 8000 bytes, whatever packet size the
        /// client's LOGIN7 asks for, whereas SQL Server switches to the size it agrees with the
        /// client.
        /// </summary>
        public const int PacketSize = 8000;
        public StandInState State { get; }
        // Every line the stand-in printed: statements run, state changes, refused logins.
        public ConcurrentQueue<string> Lines { get; } = new();

        readonly TcpListener listener;
        readonly X509Certificate2 certificate;
        readonly ConcurrentDictionary<TcpClient, bool> clients = new();
        internal readonly StandInSql Sql;
        readonly string[] credentials;

        public StandInServer(StandInState state)
        {
            State = state;
            Sql = new StandInSql(this);
            // Only the one login and password in this file are accepted, and they are read once
            // here; SQL Server checks against all of its logins.
            credentials = File.ReadAllLines(state.CredentialsFile);
            listener = new TcpListener(IPAddress.Loopback, state.Port);
            using var rsa = RSA.Create(2048);
            var request = new CertificateRequest("CN=SqlServerStandIn", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        }

        // Listens on the state's port; port 0 takes a free one and writes it back to the state.
        public void Start()
        {
            listener.Start();
            State.Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Stop();
            foreach (var client in clients.Keys)
            {
                client.Close();
            }
        }

        internal void Print(string line)
        {
            Lines.Enqueue(line);
            Console.WriteLine(line);
        }

        void Accept()
        {
            try
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    clients[client] = true;
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        void Serve(TcpClient client)
        {
            try
            {
                var network = client.GetStream();
                if (ReadMessage(network) is not (0x12, _))
                {
                    return;
                }
                WritePackets(network, PreloginReply(), true);
                var tunnel = new PreloginTlsStream(network);
                using var tls = new SslStream(tunnel);
                // Only TLS 1.2 is offered, whereas SQL Server also accepts the other protocol
                // versions the operating system enables.
                tls.AuthenticateAsServer(new SslServerAuthenticationOptions { ServerCertificate = certificate, EnabledSslProtocols = SslProtocols.Tls12 });
                tunnel.Handshaking = false;
                new Connection(this, tls).Run();
            }
            catch (Exception ex) when (ex is IOException or AuthenticationException or ObjectDisposedException or SocketException) { }
            finally
            {
                clients.TryRemove(client, out _);
                client.Close();
            }
        }

        /// <summary>
        /// The version carries only the major number with zeros after it, and encryption is always
        /// answered as on, whatever the client sent; SQL Server reports its full version and
        /// answers encryption from its settings and the client's request.
        /// </summary>
        byte[] PreloginReply()
        {
            // VERSION, ENCRYPTION (on), INSTOPT, THREADID (empty), MARS (off), terminator
            var options = new (byte token, byte[] data)[]
            {
                (0, new byte[] { (byte)State.ProductMajorVersion, 0, 0, 0, 0, 0 }), (1, new byte[] { 1 }), (2, new byte[] { 0 }), (3, Array.Empty<byte>()), (4, new byte[] { 0 }),
            };
            var table = new List<byte>();
            var data = new List<byte>();
            int offset = options.Length * 5 + 1;
            foreach (var (token, bytes) in options)
            {
                table.AddRange(new[] { token, (byte)(offset >> 8), (byte)offset, (byte)(bytes.Length >> 8), (byte)bytes.Length });
                data.AddRange(bytes);
                offset += bytes.Length;
            }
            table.Add(0xFF);
            return table.Concat(data).ToArray();
        }

        // Reads the packets of one message up to the one with EOM: (type, payload), or null at the end of the stream.
        internal static (byte type, byte[] payload)? ReadMessage(Stream stream)
        {
            var payload = new MemoryStream();
            var header = new byte[8];
            while (true)
            {
                if (!ReadFully(stream, header))
                {
                    return null;
                }
                var body = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8];
                if (!ReadFully(stream, body))
                {
                    return null;
                }
                payload.Write(body);
                if ((header[1] & 0x01) != 0)
                {
                    return (header[0], payload.ToArray());
                }
            }
        }

        internal static bool ReadFully(Stream stream, byte[] buffer)
        {
            try
            {
                stream.ReadExactly(buffer);
                return true;
            }
            catch (EndOfStreamException)
            {
                return false;
            }
        }

        // Writes a server reply (type 0x04) in packets; the last one carries EOM when endOfMessage.
        internal static void WritePackets(Stream stream, byte[] payload, bool endOfMessage)
        {
            int sent = 0;
            do
            {
                int size = Math.Min(PacketSize - 8, payload.Length - sent);
                bool last = sent + size == payload.Length;
                var packet = new byte[size + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(last && endOfMessage ? 0x01 : 0x00);
                BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
                packet[6] = 1;
                Array.Copy(payload, sent, packet, 8, size);
                stream.Write(packet);
                sent += size;
            }
            while (sent < payload.Length);
            stream.Flush();
        }

        // One client after TLS: LOGIN7, then SQL batches, RPCs and attentions.
        sealed class Connection
        {
            readonly StandInServer server;
            readonly Stream stream;
            readonly object writeLock = new();
            CancellationTokenSource? streaming;
            Thread? streamingThread;

            public Connection(StandInServer server, Stream stream)
            {
                this.server = server;
                this.stream = stream;
            }

            void Send(TdsTokens reply, bool endOfMessage = true)
            {
                lock (writeLock)
                {
                    WritePackets(stream, reply.ToArray(), endOfMessage);
                }
            }

            public void Run()
            {
                if (ReadMessage(stream) is not (0x10, var login) || !Login(login))
                {
                    return;
                }
                try
                {
                    while (ReadMessage(stream) is (var type, var payload))
                    {
                        var reply = new TdsTokens();
                        switch (type)
                        {
                            case 0x01:
                                int headersLength = BinaryPrimitives.ReadInt32LittleEndian(payload);
                                var statement = StandInSql.Normalize(Encoding.Unicode.GetString(payload, headersLength, payload.Length - headersLength));
                                server.Print("statement: " + statement);
                                if (StandInSql.DiagnosticsInterval(statement) is int interval)
                                {
                                    StartDiagnostics(interval);
                                    continue;
                                }
                                server.Sql.Execute(statement, reply);
                                break;
                            case 0x06:
                                server.Print("attention");
                                StopDiagnostics();
                                reply.Done(TdsTokens.DoneAttention, 0);
                                break;
                            // Any other message, RPC requests included, gets only an empty DONE
                            // and nothing runs, unlike SQL Server, which executes the procedure;
                            // SqlClient sends parameterized commands this way.
                            default:
                                reply.Done(0, 0);
                                break;
                        }
                        Send(reply);
                    }
                }
                finally
                {
                    StopDiagnostics();
                }
            }

            bool Login(byte[] login)
            {
                string Field(int at) => Encoding.Unicode.GetString(login, BinaryPrimitives.ReadUInt16LittleEndian(login.AsSpan(at)), 2 * BinaryPrimitives.ReadUInt16LittleEndian(login.AsSpan(at + 2)));
                var user = Field(40);
                int passwordAt = BinaryPrimitives.ReadUInt16LittleEndian(login.AsSpan(44));
                var passwordBytes = login.AsSpan(passwordAt, 2 * BinaryPrimitives.ReadUInt16LittleEndian(login.AsSpan(46))).ToArray();
                for (int i = 0; i < passwordBytes.Length; i++)
                {
                    byte b = (byte)(passwordBytes[i] ^ 0xA5);
                    passwordBytes[i] = (byte)((b << 4) | (b >> 4));
                }
                var lines = server.credentials;
                var reply = new TdsTokens();
                bool accepted = lines.Length >= 2 && lines[0] == user && lines[1] == Encoding.Unicode.GetString(passwordBytes);
                if (accepted)
                {
                    reply.LoginAck("Microsoft SQL Server", server.State.ProductMajorVersion);
                    reply.Done(0, 0);
                }
                else
                {
                    var message = $"Login failed for user '{user}'.";
                    server.Print("login refused: " + message);
                    reply.Error(18456, message, server.State.ServerName, 14);
                }
                Send(reply);
                return accepted;
            }

            // sp_server_diagnostics @repeat_interval: a result set now and another every interval seconds, until attention.
            void StartDiagnostics(int interval)
            {
                streaming = new CancellationTokenSource();
                var token = streaming.Token;
                streamingThread = new Thread(() =>
                {
                    try
                    {
                        do
                        {
                            var reply = new TdsTokens();
                            server.Sql.DiagnosticsResultSet(reply);
                            Send(reply, true);
                        }
                        while (!token.WaitHandle.WaitOne(TimeSpan.FromSeconds(Math.Max(interval, 1))));
                    }
                    catch (Exception ex) when (ex is IOException or ObjectDisposedException) { }
                }) { IsBackground = true };
                streamingThread.Start();
            }

            void StopDiagnostics()
            {
                streaming?.Cancel();
                streamingThread?.Join();
                streaming = null;
                streamingThread = null;
            }
        }

        // Carries the TLS handshake inside PRELOGIN (0x12) packets; afterwards passes bytes through.
        sealed class PreloginTlsStream : Stream
        {
            readonly Stream inner;
            int remaining;
            public bool Handshaking = true;

            public PreloginTlsStream(Stream inner)
            {
                this.inner = inner;
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                if (!Handshaking)
                {
                    return inner.Read(buffer, offset, count);
                }
                var header = new byte[8];
                while (remaining == 0)
                {
                    if (!ReadFully(inner, header))
                    {
                        return 0;
                    }
                    remaining = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8;
                }
                int read = inner.Read(buffer, offset, Math.Min(count, remaining));
                remaining -= read;
                return read;
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                if (Handshaking)
                {
                    var header = new byte[] { 0x12, 0x01, 0, 0, 0, 0, 0, 0 };
                    BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(2), (ushort)(count + 8));
                    inner.Write(header);
                }
                inner.Write(buffer, offset, count);
            }

            public override void Flush() => inner.Flush();
            public override bool CanRead => true;
            public override bool CanWrite => true;
            public override bool CanSeek => false;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
        }
    }
}

/*
 * Relays commands from Service Bus queues to TCP-connected devices. Main parses the device
 * endpoint and builds one messaging factory, then RunServer blocks on an accept loop that handles
 * each client on its own task. A client first sends a 4-byte device id, which names the queue to
 * read from. Each "ON" or "OFF" message body is written back to that socket as a one-byte frame.
 * The factory is shared by all client tasks, while each connection owns its own receiver and
 * TcpClient and closes both when it finishes.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Microsoft.ServiceBus.Messaging;
using System.Diagnostics;
using System.Globalization;

namespace ConsoleListener
{
    class Program
    {
        /// <summary>
        /// Applied as each client's ReceiveTimeout, so a device that connects but sends no id makes
        /// the first read fail after about ten seconds.
        /// </summary>
        static private int timeout = 10000; // miliseconds: e.g. 10000ms = 10second
        /// <summary>
        /// One-byte frames written to the device: 1 for on and 2 for off.
        /// </summary>
        static readonly byte[] OnFrame = { 1 };
        static readonly byte[] OffFrame =  { 2 };
    
        static void Main(string[] args)
        {
            Console.WriteLine("Starting Application");
            Trace.WriteLine("Starting Application", "Information");

            string connectionString = "Endpoint=sb://devicebus.example/;SharedSecretIssuer=owner;SharedSecretValue=<shared-secret-value>";
            // An optional first argument replaces the default endpoint and must have the form
            // "address:port".
            IPEndPoint deviceEndPoint = CreateIPEndPoint(args.Length > 0 ? args[0] : "192.168.15.100:10100");

            var messagingFactory = MessagingFactory.CreateFromConnectionString(connectionString);

            RunServer(deviceEndPoint, messagingFactory);
        }

        private static void RunServer(IPEndPoint deviceEndPoint, MessagingFactory messagingFactory)
        {
            Console.WriteLine("Starting Server");

            // Blocks Main's thread so the process stays alive while the accept loop runs.
            Task.WaitAll(
                   RunDeviceEndpointAsync(deviceEndPoint, messagingFactory)
               );


        }
        private static async Task RunDeviceEndpointAsync(IPEndPoint deviceEP, MessagingFactory messagingFactory)
        {


            Console.WriteLine("Listening for connections");
            TcpListener listener = new TcpListener(deviceEP);
            // Allows up to 10 pending connections in the backlog.
            listener.Start(10);
            try
            {
                while (true)
                {
                    TcpClient client = await listener.AcceptTcpClientAsync();
                    // The task is discarded, so the accept loop does not wait for a client and
                    // several devices can be served at once; the lambda catches its own
                    // exceptions.
                    if (client != null) _ = Task.Run(async () =>
                    {
                        try
                        {
                            client.NoDelay = true;
                            client.ReceiveTimeout = Program.timeout;
                            var netStream = client.GetStream();

                            byte[] buffer = new byte[64];

                            // With throwOnEndOfStream false, a peer that closes before sending 4
                            // bytes yields a smaller count and reaches the else branch, while a
                            // timeout surfaces as an IOException caught below.
                            if (netStream.ReadAtLeast(buffer.AsSpan(0, 4), 4, false) == 4)
                            {
                                // The id arrives big-endian: bytes 00 00 01 2A give 298.
                                int signalDev = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(buffer, 0));
                                Console.WriteLine("Received signal for device:" + signalDev); 
                                Trace.WriteLine("Received signal for device:" + signalDev);

                                MessageReceiver receiver = null;
                                try
                                {
                                    Console.WriteLine(string.Format("dev{0:X8}", signalDev));
                                    // The queue name is "dev" plus eight upper-case hex digits, so
                                    // 298 gives "dev0000012A" and -1 gives "devFFFFFFFF". PeekLock
                                    // keeps a message on the queue until CompleteAsync is called.
                                    receiver = messagingFactory.CreateMessageReceiver(string.Format("dev{0:X8}", signalDev), ReceiveMode.PeekLock);
                                    Console.WriteLine("Connected to Queue");

                                    while (true)
                                    {
                                        Console.WriteLine("Reading the Queue");
                                        Trace.WriteLine("Reading the Queue");

                                        // A null result means no message arrived in the receive
                                        // wait; the loop then polls again.
                                        BrokeredMessage message = await receiver.ReceiveAsync();
                                        try
                                        {
                                            if (message != null)
                                            {
                                                Stream stream = message.GetBody<Stream>();
                                                using var reader = new StreamReader(stream);
                                                string s = reader.ReadToEnd();

                                                if (s != null)
                                                {
                                                    // Upper-casing makes the match case-insensitive, so
                                                    // "on" and "On" also count as ON.
                                                    switch (s.ToUpperInvariant())
                                                    {
                                                        case "OFF":
                                                            await netStream.WriteAsync(OffFrame, 0, OffFrame.Length);
                                                            // The message is completed only after the frame is
                                                            // written, so a failed write leaves it uncompleted
                                                            // and the queue can redeliver it once its lock
                                                            // lapses.
                                                            await message.CompleteAsync();
                                                            break;
                                                        case "ON":
                                                            await netStream.WriteAsync(OnFrame, 0, OnFrame.Length);
                                                            await message.CompleteAsync();
                                                            break;
                                                        default:

                                                            break;
                                                    }
                                                }
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            Console.WriteLine(ex.Message);
                                            receiver.Close();
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Console.WriteLine(ex.Message);
                                }
                                finally
                                {
                                    // Runs when the receive loop ends through an exception,
                                    // releasing this connection's queue receiver and socket.
                                    if (receiver != null) receiver.Close();
                                    client.Close();
                                }
                            }
                            else
                            {
                                client.Close();
                            }

                            
                        }
                        catch (SocketException ex)
                        {
                            Console.WriteLine(ex.Message);
                            client.Close();
                        }
                        catch (IOException ioex)
                        {
                            Console.WriteLine(ioex.Message);
                            client.Close();
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine(ex.Message);
                        }

                    });
                }
            }
            catch (Exception ex)
            {
                // An exception here ends the accept loop for good, and the finally block frees the
                // listening port.
                Trace.TraceError(ex.Message);
            }
            finally
            {
                listener.Stop();
            }

        }

        private static IPEndPoint CreateIPEndPoint(string endPoint)
        {
            // Splitting on ':' requires exactly two parts, so an IPv6 address with colons fails
            // this format check.
            string[] ep = endPoint.Split(':');
            if (ep.Length != 2) throw new FormatException("Invalid endpoint format");
            IPAddress ip;
            if (!IPAddress.TryParse(ep[0], out ip))
            {
                throw new FormatException("Invalid ip-adress");
            }
            int port;
            // NumberStyles.None accepts digits only, so "+10100" or " 10100" is rejected; a number
            // above 65535 passes here but makes the IPEndPoint constructor throw.
            if (!int.TryParse(ep[1], NumberStyles.None, NumberFormatInfo.CurrentInfo, out port))
            {
                throw new FormatException("Invalid port");
            }
            return new IPEndPoint(ip, port);
        }
    }
}

/*
 * Runs a TCP server that accepts clients in a loop and gives each connection its own thread. That
 * thread reads ASCII text, cuts it into ';'-terminated messages and passes each one to
 * Program.Convert. A converted message overwrites curseur.txt through Ecrire_position, and every
 * message, converted or not, is appended with a timestamp to log.txt through Ecrire_Log. Both file
 * writers take the same static lock, so writes from the client threads and Main never overlap.
 * Main takes the address and port from the command-line arguments, falling back to the host's
 * first resolved address and port 80.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace thread_class
{
    /// <summary>
    /// One instance per accepted connection. The constructor starts the thread at once, and from
    /// then on the thread uses the socket until it closes it.
    /// </summary>
    public class Client
    {
        TcpClient socket;
        int value;

        /// <summary>
        /// The new thread is a foreground thread, so the process keeps running while any connection
        /// is open.
        /// </summary>
        public Client(TcpClient socket_client, int number)
        {
            socket = socket_client;
            Thread Tacche = new Thread(ThreadProc);
            Tacche.Start();
           
        }


        /// <summary>
        /// Reads until the peer closes the connection (Read returns 0) or an IOException occurs,
        /// and the finally block closes the socket in both cases. For example, a read of
        /// "x|1|2;y|3" handles "x|1|2;" now and keeps "y|3" in recu.
        /// </summary>
        public void ThreadProc()
        {
            Byte[] bytes = new Byte[256];
            String data = null;

            // Get a stream object for reading and writing
            NetworkStream stream = socket.GetStream();

            int i;
            String recu = "";
            int fin;

            try
            {
                // Loop to receive all the data sent by the client.
                while ((i = stream.Read(bytes, 0, bytes.Length)) != 0)
                {
                    // Translate data bytes to a ASCII string.
                    recu += System.Text.Encoding.ASCII.GetString(bytes, 0, i);
                    // Each message ends with ';': a part of one waits for the next read, and
                    // several in one read are taken one at a time.
                    while ((fin = recu.IndexOf(';')) >= 0)
                    {
                        // data keeps the ';', which Convert needs as the end marker of theta;
                        // without it Convert throws FormatException.
                        data = recu.Substring(0, fin + 1);
                        recu = recu.Substring(fin + 1);
                        Console.WriteLine("Received: {0}", data);

                        //Convert the message
                        try
                        {
                            string vrai_val = Program.Convert(data);
                            Console.WriteLine(" -> " + vrai_val);
                            Program.Ecrire_position(vrai_val);
                        }
                        catch (FormatException e)
                        {
                            Console.WriteLine("{0}: Erreur ", e.GetType().Name);
                        }
                        // This runs after the try, so malformed messages are logged too.
                        Program.Ecrire_Log(data);
                    }

                }
            }
            catch (System.IO.IOException e)
            {
                Console.WriteLine("{0}: Erreur ", e.GetType().Name);
            }
            finally
            {
                socket.Close();
            }

        }
    }





    class Program
    {

        static public IPAddress myip()
        {
            IPAddress ipAd = IPAddress.Parse("127.0.0.1");
            try
            {

                string myHost = System.Net.Dns.GetHostName();                             //find the host name 
                Console.WriteLine("Computer name : " + myHost);

                IPHostEntry myIP = System.Net.Dns.GetHostEntry(myHost);

                ipAd = myIP.AddressList[0];

            }
            catch (SocketException se)
            {
                Console.WriteLine("SocketException caught!!!");
                Console.WriteLine("Source : " + se.Source);
                Console.WriteLine("Message : " + se.Message);
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception caught!!!");
                Console.WriteLine("Source : " + e.Source);
                Console.WriteLine("Message : " + e.Message);
            }
            return ipAd;

        }


        // The clients' threads write curseur.txt and log.txt one at a time.
        static readonly object verrou = new object();

        //Ecrire la position du curseur
        static public void Ecrire_position(string txt)
        {
            // The StreamWriter opens curseur.txt without append, so each call replaces the file
            // and it holds only the latest converted value.
            lock (verrou)
            using (System.IO.StreamWriter file = new System.IO.StreamWriter(@"curseur.txt"))
            {
                file.Write(txt);
            }
        }


        //Convert le string reçu en données et calcul pour trouver i et theta
        static public string Convert(string txt)
        {
            // Expects msg|i|theta; with one loop per field, each stopping at its delimiter.
            // Reaching the end of the text means a delimiter is missing, so FormatException is
            // thrown, which the client thread catches. msg cannot contain '|'.
            string vrai_val;

            string msg = string.Empty;
            string i = string.Empty;
            string theta = string.Empty;

            // A message can be longer than one read, so the index is an int.
            int n = 0;
            while (n < txt.Length && txt[n] != '|')
            {
                msg += txt[n];
                n += 1;
            }
            if (n >= txt.Length)
                throw new FormatException("Message invalide");
            n += 1;
            while (n < txt.Length && txt[n] != '|')
            {
                i += txt[n];
                n += 1;
            }
            if (n >= txt.Length)
                throw new FormatException("Message invalide");
            n += 1;
            while (n < txt.Length && txt[n] != ';')
            {
                theta += txt[n];
                n += 1;
            }
            if (n >= txt.Length)
                throw new FormatException("Message invalide");
            n += 1;

            // These minimum lengths keep every Substring below in range: i is read up to index 10,
            // theta up to index 11.
            if (i.Length < 11 || theta.Length < 12)
                throw new FormatException("Message invalide");

            int calcul_i;
            if (!Int32.TryParse(i.Substring(2, 2) + i.Substring(5, 6), out calcul_i))
                throw new FormatException("Message invalide");
            // calcul_i comes from eight characters, so it is at most 99999999, the division by
            // 100000000 gives 0, and the result is calcul_i * 5 / 3 truncated, with no int
            // overflow. For example, 34567890 gives 57613150.
            int resultat_i = ((calcul_i * 5) - (calcul_i / 100000000) * 100000000 * 2) / (3);
            // The first two characters of i are kept as the prefix, so "1234x567890" becomes "12."
            // + (34567890 * 5 / 3).
            string msg_i = i.Substring(0, 2) + "." + resultat_i;

            int calcul_theta;
            // Same scheme with a three-character prefix: "123456789012" uses "45" and "789012" and
            // skips index 5, so 45789012 * 5 / 3 = 76315020 and msg_t is "123.76315020".
            if (!Int32.TryParse(theta.Substring(3, 2) + theta.Substring(6, 6), out calcul_theta))
                throw new FormatException("Message invalide");
            int resultat_theta = ((calcul_theta * 5) - (calcul_theta / 100000000) * 100000000 * 2) / (3);
            string msg_t = theta.Substring(0, 3) + "." + resultat_theta;

            // msg passes through unchanged, for example "A|12.57613150|123.76315020".
            vrai_val = msg + "|" + msg_i + "|" + msg_t;





            return vrai_val;
        }


        //Ecrire dans le fichier des logs
        static public void Ecrire_Log(string txt)
        {
            // Shares verrou with Ecrire_position. Main calls this before any client thread exists,
            // and each client thread calls it for every message.
            lock (verrou)
            using (StreamWriter sw = File.AppendText(@"log.txt"))
            {
                sw.WriteLine(DateTime.Now.ToLongTimeString() + " " + DateTime.Now.ToShortDateString() + "> " + txt);
            }
        }


        static void Main(string[] args)
        {
            IPAddress ipAd = IPAddress.Parse("127.0.0.1");
            int port = 80;

            // With one argument it is the port, on the host's own address. With two, they are the
            // address and then the port. With any other count, port 80 is used with myip.
            if (args.GetLength(0) == 1)
            {
                port = int.Parse(args[0]);
                ipAd = myip();
            }
            else if (args.GetLength(0) == 2)
            {
                String ip_entree = args[0];
                ipAd = IPAddress.Parse(ip_entree);
                port = int.Parse(args[1]);
            }
            else
            {
                ipAd = myip();
            }



            TcpListener myList = null;
            try
            {
                Console.WriteLine("ip " + ipAd.ToString());
                Console.WriteLine("port " + port);
                Ecrire_Log("Starting...");
                Ecrire_Log("ip : " + ipAd.ToString() + ":" + port);

                // Only SocketException is caught below, for example when the port cannot be bound;
                // the finally stops the listener if it was created.
                myList = new TcpListener(ipAd, port);

                // Start listening for client requests.
                myList.Start();

                // Enter the listening loop.
                Console.WriteLine("Waiting for a connection...");
                int number = 1;
                while (true)
                {
                    // Perform a blocking call to accept requests.
                    TcpClient socket_clt = myList.AcceptTcpClient();
                    Console.WriteLine("Connected! ({0})", number);

                    // The Client reference is not kept, because its running thread keeps it alive.
                    // number counts connections from 1 for the console message.
                    new Client(socket_clt, number);
                    number = number + 1;



                }
            }

            catch (SocketException e)
            {
                Console.WriteLine("SocketException: {0}", e);
            }
            finally
            {
                if (myList != null)
                {
                    myList.Stop();
                }
            }



            // Reached only after a SocketException ends the accept loop.
            Console.WriteLine("\nAppuyez sur une touche...");
            Console.Read();
        }
    }
}

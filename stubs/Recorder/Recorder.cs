// Stand-in for the network video recorder (a device, not rebuilt here). It listens on 127.0.0.1
// and speaks the protocol of the OpnDvrLib stand-in, length-prefixed strings: after a login it streams a few JPEG
// frames a second of each camera in the live mask that has video, and answers every live start
// and mask with the mask of cameras that have video.
// Usage: mono Recorder.exe PORT USERNAME PASSWORD CAMERA... (a camera given as "-" has no video)
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

internal static class Recorder
{
    private static string username;
    private static string password;
    private static string[] cameras;

    private static void Main(string[] args)
    {
        if (args.Length < 4)
        {
            Console.Error.WriteLine("usage: Recorder PORT USERNAME PASSWORD CAMERA... (\"-\" has no video)");
            Environment.Exit(2);
        }
        username = args[1];
        password = args[2];
        cameras = new string[args.Length - 3];
        Array.Copy(args, 3, cameras, 0, cameras.Length);
        TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
        listener.Start();
        Console.WriteLine("Recorder listening on 127.0.0.1:" + args[0] + " with " + cameras.Length + " cameras");
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            Thread thread = new Thread(delegate () { Serve(client); });
            thread.IsBackground = true;
            thread.Start();
        }
    }

    private static void Serve(TcpClient client)
    {
        try
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                BinaryReader reader = new BinaryReader(stream);
                BinaryWriter writer = new BinaryWriter(stream);
                string[] login = reader.ReadString().Split('\t');
                if ((login.Length != 3) || (login[1] != username) || (login[2] != password))
                {
                    Console.WriteLine("Login refused for " + (login.Length > 1 ? login[1] : "?"));
                    writer.Write("DENIED");
                    return;
                }
                Console.WriteLine("Login of " + username);
                writer.Write("OK\t" + string.Join("\t", Array.ConvertAll(cameras, c => c == "-" ? "" : c)));
                uint[] masks = new uint[2];
                bool live = false;
                // Readable with nothing to read: the client has closed the link.
                while (!client.Client.Poll(0, SelectMode.SelectRead) || stream.DataAvailable)
                {
                    while (stream.DataAvailable)
                    {
                        string[] command = reader.ReadString().Split(' ');
                        if (command[0] == "MASK")
                        {
                            uint mask = uint.Parse(command[2]);
                            masks[int.Parse(command[1])] = mask;
                            Console.WriteLine("Live mask " + command[1] + " = 0x" + mask.ToString("x8"));
                        }
                        live |= command[0] == "LIVE";
                        if (live)
                        {
                            writer.Write("VIDEO " + VideoMask());
                        }
                    }
                    for (int n = 1; live && (n <= cameras.Length); n++)
                    {
                        if ((cameras[n - 1] != "-") && ((masks[(n - 1) / 32] >> ((n - 1) % 32) & 1) != 0))
                        {
                            byte[] jpeg = Frame(n);
                            writer.Write("FRAME " + n + " 352 288");
                            writer.Write(jpeg.Length);
                            writer.Write(jpeg);
                        }
                    }
                    Thread.Sleep(200);
                }
            }
        }
        catch (Exception exception)
        {
            Console.WriteLine("Link closed: " + exception.Message);
        }
    }

    /// <summary>
    /// Bit n-1 for camera n of the first 32.
    /// </summary>
    private static uint VideoMask()
    {
        uint mask = 0;
        for (int n = 1; (n <= cameras.Length) && (n <= 32); n++)
        {
            mask |= (cameras[n - 1] != "-") ? 1u << (n - 1) : 0;
        }
        return mask;
    }

    /// <summary>
    /// A colour of the camera's own, its number and name, and the time.
    /// </summary>
    private static byte[] Frame(int camera)
    {
        using (Bitmap bitmap = new Bitmap(352, 288))
        using (Graphics graphics = Graphics.FromImage(bitmap))
        using (Font font = new Font(FontFamily.GenericSansSerif, 20))
        using (MemoryStream stream = new MemoryStream())
        {
            graphics.Clear(Color.FromArgb(40 + camera * 97 % 180, 40 + camera * 57 % 180, 40 + camera * 151 % 180));
            string text = "Camera " + camera + "\n" + cameras[camera - 1] + "\n" + DateTime.Now.ToString("HH:mm:ss");
            StringFormat centre = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            graphics.DrawString(text, font, Brushes.White, new RectangleF(0, 0, 352, 288), centre);
            bitmap.Save(stream, ImageFormat.Jpeg);
            return stream.ToArray();
        }
    }
}

// Stand-in for the configuration-platform server, which cannot be had here. It keeps the tree of
// clients, devices, slotsets, slots and their attributes in memory, loads it at start from
// server-data.txt beside it, and answers the text protocol that src/ speaks on 127.0.0.1:42000.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ConfigServer
{
    public class TreeNode
    {
        public int Id;
        public string Name;
        public string Type;
        public string Argument = string.Empty;
        public TreeNode Parent;
        public readonly List<TreeNode> Children = new List<TreeNode>();
    }

    /// <summary>
    /// Requests are "command jobId path argument" lines, each answered "reply jobId ok|error argument -".
    /// Arguments go space as "+" and newline as "%13". Paths are dotted names that start with
    /// "root", "server", "this" (the connection's own client node) or a node id.
    /// </summary>
    public class Server
    {
        private readonly object treeLock = new object();
        private readonly TreeNode root;
        private readonly TreeNode server;
        private int lastId;
        private TcpListener listener;
        private readonly List<TcpClient> connections = new List<TcpClient>();

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 42000;
            Server server = new Server(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "server-data.txt"));
            server.Start(port);
            Console.WriteLine("Configuration server stand-in on 127.0.0.1:" + port + "; Ctrl+C stops it.");
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Each line of the data file is "path [value]", the path below root.server; the nodes on the
        /// way are made as needed. Lines starting with "#" are skipped.
        /// </summary>
        public Server(string dataFile)
        {
            root = NewNode(null, "root", "root");
            server = NewNode(root, "server", "server");
            foreach (string line in File.ReadAllLines(dataFile))
            {
                if (line.Trim().Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                string[] parts = line.Split(new char[] { ' ' }, 2);
                TreeNode node = server;
                foreach (string name in parts[0].Split('.'))
                {
                    node = node.Children.Find(c => c.Name == name) ?? NewNode(node, name, TypeBelow(node.Name));
                }
                if (parts.Length > 1)
                {
                    node.Argument = parts[1];
                }
            }
        }

        private static string TypeBelow(string parentName)
        {
            switch (parentName)
            {
                case "clients": return "client";
                case "devices": return "device";
                case "slotsets": return "slotset";
                case "slots": return "slot";
                default: return "node";
            }
        }

        private TreeNode NewNode(TreeNode parent, string name, string type)
        {
            TreeNode node = new TreeNode { Id = ++lastId, Name = name, Type = type, Parent = parent };
            if (parent != null)
            {
                parent.Children.Add(node);
            }
            return node;
        }

        public void Start(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            Thread accept = new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient connection = listener.AcceptTcpClient();
                        lock (connections)
                        {
                            connections.Add(connection);
                        }
                        Thread serve = new Thread(() => Serve(connection));
                        serve.IsBackground = true;
                        serve.Start();
                    }
                }
                catch (SocketException)
                {
                    // the listener was stopped
                }
            });
            accept.IsBackground = true;
            accept.Start();
        }

        public void Stop()
        {
            listener.Stop();
            lock (connections)
            {
                connections.ForEach(c => c.Close());
                connections.Clear();
            }
        }

        /// <summary>One connection: its own client node while it lasts, one reply for each request.</summary>
        private void Serve(TcpClient connection)
        {
            TreeNode self;
            lock (treeLock)
            {
                TreeNode clients = server.Children.Find(c => c.Name == "clients") ?? NewNode(server, "clients", "node");
                self = NewNode(clients, "client" + (lastId + 1), "client");
            }
            try
            {
                NetworkStream stream = connection.GetStream();
                StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                StreamWriter writer = new StreamWriter(stream, Encoding.ASCII);
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // Blank lines come between messages; a line needs at least a command and a job id.
                    string[] parts = line.TrimEnd('\r').Split(new char[] { ' ' }, 4);
                    if (parts.Length < 2)
                    {
                        continue;
                    }
                    string path = parts.Length > 2 ? parts[2] : string.Empty;
                    string argument = parts.Length > 3 ? Decode(parts[3]) : string.Empty;
                    string result;
                    bool ok;
                    lock (treeLock)
                    {
                        ok = Execute(self, parts[0], path, argument, out result);
                    }
                    writer.Write("reply " + parts[1] + " " + (ok ? "ok" : "error") + " " + Encode(result) + " -\n");
                    writer.Flush();
                }
            }
            catch (IOException)
            {
                // the connection broke
            }
            catch (ObjectDisposedException)
            {
                // the server was stopped
            }
            finally
            {
                connection.Close();
                lock (treeLock)
                {
                    if (self.Parent != null)
                    {
                        self.Parent.Children.Remove(self);
                    }
                }
            }
        }

        public static string Encode(string text)
        {
            return text.Replace(" ", "+").Replace("\n", "%13");
        }

        public static string Decode(string text)
        {
            return text.Replace("+", " ").Replace("%13", "\n");
        }

        private bool Execute(TreeNode self, string command, string path, string argument, out string result)
        {
            result = string.Empty;
            if (command == "get")
            {
                switch (path)
                {
                    case "clients":
                    case "devices":
                    case "patches":
                        string type = path == "patches" ? "patch" : path.TrimEnd('s');
                        result = IdList(All(root).FindAll(n => n.Type == type));
                        return true;
                    case "structure":
                        StringBuilder text = new StringBuilder();
                        Describe(root, string.Empty, text);
                        result = text.ToString();
                        return true;
                }
            }
            if (command == "set" && path == "this")
            {
                self.Name = argument;
                return true;
            }
            TreeNode node = Resolve(self, path);
            if (node == null)
            {
                result = "no node at " + path;
                return false;
            }
            switch (command)
            {
                case "get":
                case "get.argument":
                    result = node.Argument;
                    return true;
                case "set":
                    node.Argument = argument;
                    // the value goes on along every patch that leaves this node
                    foreach (TreeNode patch in node.Children.FindAll(c => c.Type == "patch"))
                    {
                        TreeNode target = Resolve(self, patch.Argument);
                        if (target != null)
                        {
                            target.Argument = argument;
                        }
                    }
                    return true;
                case "get.id":
                    result = node.Id.ToString();
                    return true;
                case "get.name":
                    result = node.Name;
                    return true;
                case "get.path":
                    result = PathOf(node);
                    return true;
                case "get.nodetype":
                    result = node.Type;
                    return true;
                case "get.objects":
                    result = IdList(node.Children);
                    return true;
                case "patch":
                    TreeNode to = Resolve(self, argument);
                    if (to == null)
                    {
                        result = "no node at " + argument;
                        return false;
                    }
                    TreeNode added = NewNode(node, "patch" + (lastId + 1), "patch");
                    added.Argument = to.Id.ToString();
                    result = added.Id.ToString();
                    return true;
                case "remove":
                    if (node.Parent == null || node == server)
                    {
                        result = "cannot remove " + path;
                        return false;
                    }
                    node.Parent.Children.Remove(node);
                    node.Parent = null;
                    return true;
                default:
                    result = "unknown command " + command;
                    return false;
            }
        }

        private TreeNode Resolve(TreeNode self, string path)
        {
            string[] names = path.Split('.');
            int id;
            TreeNode node;
            if (names[0] == "root")
            {
                node = root;
            }
            else if (names[0] == "server")
            {
                node = server;
            }
            else if (names[0] == "this")
            {
                node = self.Parent != null ? self : null;
            }
            else if (int.TryParse(names[0], out id))
            {
                node = All(root).Find(n => n.Id == id);
            }
            else
            {
                return null;
            }
            for (int i = 1; i < names.Length && node != null; i++)
            {
                node = node.Children.Find(c => c.Name == names[i]);
            }
            return node;
        }

        private static List<TreeNode> All(TreeNode node)
        {
            List<TreeNode> all = new List<TreeNode> { node };
            node.Children.ForEach(c => all.AddRange(All(c)));
            return all;
        }

        /// <summary>Every id followed by a comma: "4,7,"; no ids give an empty string.</summary>
        private static string IdList(List<TreeNode> nodes)
        {
            StringBuilder list = new StringBuilder();
            nodes.ForEach(n => list.Append(n.Id).Append(','));
            return list.ToString();
        }

        private static string PathOf(TreeNode node)
        {
            return node.Parent == null ? node.Name : PathOf(node.Parent) + "." + node.Name;
        }

        private static void Describe(TreeNode node, string indent, StringBuilder text)
        {
            text.Append(indent + node.Name + " (" + node.Type + " " + node.Id + ")");
            text.Append(node.Argument.Length > 0 ? ": " + node.Argument + "\n" : "\n");
            node.Children.ForEach(c => Describe(c, indent + "  ", text));
        }
    }
}

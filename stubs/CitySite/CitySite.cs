/*
 * Stand-in for the city site that the client downloads its province, city, district and street
 * lists from, which can't be reached from here. It listens on 127.0.0.1 at the port given on its
 * command line and computes every answer from citydata.txt beside it and the request. In that
 * file each line is a province, a city (name and id), a district (name and value) or a street
 * (name and value), its level given by its leading tabs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace CitySite
{
    public class CitySiteServer
    {
        /// <summary>
        /// The href of each city-select page's links, by the form that the site's handler parses.
        /// </summary>
        private static readonly Dictionary<string, string> LinkForms = new Dictionary<string, string>
        {
            { "soufun", "http://esf.{0}.soufun.com/chushou/" },
            { "liebiao", "http://www.liebiao.com/{0}/" },
            { "foloda", "http://www.foloda.com/portal.php?mod=list&amp;cityId={0}" },
            { "anyhouse", "http://{0}.anjuke.com/sale/" },
            { "default", "http://{0}.58.com/ershoufang/" },
            { "query", "http://www.baixing.com/fang/?city={0}&amp;type=1" }
        };

        private readonly HttpListener _listener = new HttpListener();
        private readonly List<Node> _provinces;

        public static void Main(string[] args)
        {
            Start(int.Parse(args[0]), Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "citydata.txt"));
            Console.WriteLine("City site stand-in on http://127.0.0.1:" + args[0] + "/");
            Thread.Sleep(Timeout.Infinite);
        }

        private CitySiteServer(List<Node> provinces)
        {
            _provinces = provinces;
        }

        public static CitySiteServer Start(int port, string dataPath)
        {
            CitySiteServer server = new CitySiteServer(Node.Load(dataPath));
            server._listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            server._listener.Start();
            new Thread(server.Serve) { IsBackground = true }.Start();
            return server;
        }

        public void Stop()
        {
            _listener.Close();
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                string body = Answer(context.Request);
                context.Response.StatusCode = body == null ? 404 : 200;
                context.Response.ContentType = "text/html; charset=utf-8";
                byte[] bytes = Encoding.UTF8.GetBytes(body ?? "not found");
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        /// <summary>
        /// The body for a request, or null for 404.
        /// </summary>
        private string Answer(HttpListenerRequest request)
        {
            string path = request.Url.AbsolutePath;
            Dictionary<string, string> query = ParseForm(request.Url.Query.TrimStart('?'));
            StringBuilder sb = new StringBuilder();
            if (path == "/index.html")
            {
                return "<html><head><script type=\"text/javascript\" src='http://" + request.Url.Authority +
                    "/js/list.cmb.__a.js'></script></head><body>城市列表</body></html>";
            }
            if (path == "/js/list.cmb.__a.js")
            {
                for (int i = 0; i < _provinces.Count; i++)
                {
                    sb.Append(i == 0 ? "" : ",").Append("\"" + i + "\":{name:\"" + _provinces[i].Name + "\",city:[");
                    for (int j = 0; j < _provinces[i].Children.Count; j++)
                    {
                        Node city = _provinces[i].Children[j];
                        sb.Append(j == 0 ? "" : ",").Append("[" + j + ",\"" + city.Name + "\",\"" + city.Value + "\"]");
                    }
                    sb.Append("]}");
                }
                return "var provData={" + sb + "};";
            }
            if (path.StartsWith("/district/"))
            {
                Node city = FindCity(c => c.Value == path.Substring("/district/".Length));
                if (city == null)
                {
                    return null;
                }
                sb.Append("<html><body><form><select id=\"id_district_id\" name=\"district_id\"><option value=\"\">不限</option>");
                foreach (Node district in city.Children)
                {
                    sb.Append("<option value=\"" + district.Value + "\">" + district.Name + "</option>");
                }
                return sb.Append("</select></form></body></html>").ToString();
            }
            if (path == "/streets" && request.HttpMethod == "POST")
            {
                string form = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
                Dictionary<string, string> fields = ParseForm(form);
                Node city = FindCity(c => c.Value == Field(fields, "domain"));
                Node district = city == null ? null : city.Children.Find(d => d.Value == Field(fields, "district_id"));
                if (district == null)
                {
                    return null;
                }
                sb.Append("[[\"\",\"不限\"]");
                foreach (Node street in district.Children)
                {
                    sb.Append(",[\"" + street.Value + "\",\"" + street.Name + "\"]");
                }
                return sb.Append("]").ToString();
            }
            if (path == "/common")
            {
                Node city = FindCity(c => c.Name == Field(query, "city"));
                if (city != null)
                {
                    foreach (Node district in city.Children)
                    {
                        sb.Append(district.Name + "|");
                        foreach (Node street in district.Children)
                        {
                            sb.Append(street.Name + ",");
                        }
                        sb.Append("\r\n");
                    }
                }
                return sb.ToString();
            }
            if (path.StartsWith("/selectcity/") && LinkForms.ContainsKey(path.Substring("/selectcity/".Length)))
            {
                string form = LinkForms[path.Substring("/selectcity/".Length)];
                sb.Append("<html><body><ul>");
                foreach (Node province in _provinces)
                {
                    foreach (Node city in province.Children)
                    {
                        sb.Append("<li><a href=\"" + string.Format(form, city.Value) + "\">" + city.Name + "</a></li>");
                    }
                }
                return sb.Append("</ul></body></html>").ToString();
            }
            return null;
        }

        private Node FindCity(Predicate<Node> match)
        {
            foreach (Node province in _provinces)
            {
                Node city = province.Children.Find(match);
                if (city != null)
                {
                    return city;
                }
            }
            return null;
        }

        private static string Field(Dictionary<string, string> fields, string name)
        {
            string value;
            fields.TryGetValue(name, out value);
            return value;
        }

        private static Dictionary<string, string> ParseForm(string text)
        {
            Dictionary<string, string> fields = new Dictionary<string, string>();
            foreach (string pair in text.Split(new char[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = pair.Split(new char[] { '=' }, 2);
                fields[Uri.UnescapeDataString(parts[0])] = parts.Length > 1 ? Uri.UnescapeDataString(parts[1].Replace('+', ' ')) : "";
            }
            return fields;
        }

        /// <summary>
        /// A province, city, district or street of citydata.txt.
        /// </summary>
        private class Node
        {
            public string Name;
            public string Value;
            public List<Node> Children = new List<Node>();

            public static List<Node> Load(string path)
            {
                List<Node> provinces = new List<Node>();
                Node[] last = new Node[4];
                foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
                {
                    if (line.Trim().Length == 0)
                    {
                        continue;
                    }
                    int level = line.Length - line.TrimStart('\t').Length;
                    string[] parts = line.Trim().Split(' ');
                    Node node = new Node { Name = parts[0], Value = parts.Length > 1 ? parts[1] : null };
                    (level == 0 ? provinces : last[level - 1].Children).Add(node);
                    last[level] = node;
                }
                return provinces;
            }
        }
    }
}

// The stand-in cloud's own core, not any outside library: every stand-in service keeps its state as files
// under the folder named by AZURE_STANDIN_ROOT; what a service serves at https://HOST/PATH lives at
// $AZURE_STANDIN_ROOT/HOST/PATH (JSON for records). It also issues and reads the stand-in sign-in tokens
// and hands out lists in pages.
namespace StandIn
{
    using Microsoft.Rest.Azure;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;
    using Newtonsoft.Json.Linq;
    using Newtonsoft.Json.Serialization;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;

    public static class Store
    {
        static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new DefaultContractResolver { NamingStrategy = new CamelCaseNamingStrategy() },
            NullValueHandling = NullValueHandling.Ignore,
            Formatting = Formatting.Indented,
            Converters = { new StringEnumConverter() }
        };

        public static string Root
        {
            get
            {
                var root = Environment.GetEnvironmentVariable("AZURE_STANDIN_ROOT");
                if (string.IsNullOrEmpty(root))
                {
                    throw new InvalidOperationException("AZURE_STANDIN_ROOT names no stand-in root");
                }
                return root;
            }
        }

        /// <summary>The file of an address "host/path" (slashes folded, no "..").</summary>
        public static string PathOf(string address)
        {
            var parts = address.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Contains(".."))
            {
                throw new ArgumentException("Invalid address: " + address);
            }
            return Path.Combine(new[] { Root }.Concat(parts).ToArray());
        }

        public static bool Exists(string address) => File.Exists(PathOf(address));

        public static T Read<T>(string address) where T : class
        {
            var file = PathOf(address);
            return File.Exists(file) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(file), Settings) : null;
        }

        public static void Write(string address, object record)
        {
            var file = PathOf(address);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, JsonConvert.SerializeObject(record, Settings));
        }

        /// <summary>Deletes a record and whatever lies below it (the folder of the same name).</summary>
        public static bool Delete(string address)
        {
            var file = PathOf(address);
            var folder = file.EndsWith(".json") ? file.Substring(0, file.Length - 5) : file;
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
            if (!File.Exists(file))
            {
                return false;
            }
            File.Delete(file);
            return true;
        }

        /// <summary>The records directly in a folder, in name order.</summary>
        public static List<T> List<T>(string folder) where T : class
        {
            var path = PathOf(folder);
            if (!Directory.Exists(path))
            {
                return new List<T>();
            }
            return Directory.GetFiles(path, "*.json").OrderBy(f => f, StringComparer.Ordinal)
                .Select(f => JsonConvert.DeserializeObject<T>(File.ReadAllText(f), Settings)).ToList();
        }

        /// <summary>The addresses of the records that match a pattern with "*" for one path segment.</summary>
        public static List<string> Find(string pattern)
        {
            var found = new List<string> { "" };
            foreach (var part in pattern.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                found = found.SelectMany(a => part != "*" ? new[] { a + "/" + part }
                        : Directory.Exists(PathOf(a)) ? Directory.GetFileSystemEntries(PathOf(a)).Select(e => a + "/" + Path.GetFileName(e)) : new string[0])
                    .ToList();
            }
            return found.Where(a => File.Exists(PathOf(a))).Select(a => a.TrimStart('/')).ToList();
        }
    }

    /// <summary>What a stand-in token names: the tenant, the resource it is for and the principal.</summary>
    public class Claims
    {
        public string Tenant { get; set; }
        public string Resource { get; set; }
        public string Principal { get; set; }

        const string Prefix = "standin.";

        public static string Issue(string tenant, string resource, string principal) =>
            Prefix + Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(
                new Claims { Tenant = tenant, Resource = resource, Principal = principal })));

        /// <summary>The claims of a token issued for the resource; null for any other token.</summary>
        public static Claims Read(string token, string resource)
        {
            try
            {
                var claims = JsonConvert.DeserializeObject<Claims>(Encoding.UTF8.GetString(
                    Convert.FromBase64String(token.Substring(Prefix.Length))));
                return token.StartsWith(Prefix) && claims.Resource == resource ? claims : null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    /// <summary>Hands lists out in pages of a few records, the rest kept behind a next-page link.</summary>
    public static class Pages
    {
        const int Size = 2;
        static readonly ConcurrentDictionary<string, object> Rest = new ConcurrentDictionary<string, object>();

        public static Page<T> First<T>(IEnumerable<T> items)
        {
            var list = items.ToList();
            string next = null;
            if (list.Count > Size)
            {
                next = "https://standin/next/" + Guid.NewGuid().ToString("N");
                Rest[next] = list.Skip(Size).ToList();
            }
            return new Page<T>(list.Take(Size), next);
        }

        public static Page<T> Next<T>(string nextPageLink)
        {
            object rest;
            if (nextPageLink == null || !Rest.TryRemove(nextPageLink, out rest))
            {
                throw new ArgumentException("Unknown next page link: " + nextPageLink);
            }
            return First((List<T>)rest);
        }
    }
}

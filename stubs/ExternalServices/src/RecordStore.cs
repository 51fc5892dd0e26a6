// Part of the stand-in program (see Program.cs): the records the stand-ins answer from, read
// from the JSON data file and read again when the file changes.
using System;
using System.IO;
using System.Text.Json.Nodes;

namespace ExternalServices
{
    public sealed class RecordStore
    {
        private readonly string _path;
        private readonly object _sync = new object();
        private DateTime _loadedAt = DateTime.MinValue;
        private JsonObject _root = new JsonObject();

        public RecordStore(string path)
        {
            _path = Path.GetFullPath(path);
        }

        /// <summary>
        /// The section of the data file under <paramref name="name"/> (e.g. "elasticsearch"),
        /// or null when the file has none.
        /// </summary>
        public JsonNode Section(string name)
        {
            lock (_sync)
            {
                var stamp = File.Exists(_path) ? File.GetLastWriteTimeUtc(_path) : DateTime.MinValue;
                if (stamp != _loadedAt)
                {
                    _root = stamp == DateTime.MinValue
                        ? new JsonObject()
                        : (JsonNode.Parse(File.ReadAllText(_path)) as JsonObject ?? new JsonObject());
                    _loadedAt = stamp;
                }

                return _root[name]?.DeepClone();
            }
        }
    }
}

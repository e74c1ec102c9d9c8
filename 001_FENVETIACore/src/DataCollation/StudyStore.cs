/*
 * Saves and loads studies as gzip-compressed JSON files. Save moves each dataset's time series out
 * of the study into a separate map keyed by dataset Id. It packs timestamps and channel values as
 * Base64 of raw 8-byte values and writes through a temporary file. Load reverses this: it checks
 * the format name, version and array lengths, then reattaches the rebuilt series to their
 * datasets.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace FENVETIA.Core.DataCollation
{
    public static class StudyStore
    {
        public const string Extension = ".kstudy";
        public const string FormatName = "Dratano.DataCollation.Study";
        /// <summary>
        /// Creates a new settings object on each access. Replace makes deserialized lists and
        /// objects take the place of the defaults from field initializers rather than merging into
        /// them, and NaN and infinities are written as quoted strings.
        /// </summary>
        private static JsonSerializerSettings Settings => new JsonSerializerSettings
        {
            Formatting = Formatting.None, 
            NullValueHandling = NullValueHandling.Include, 
            FloatFormatHandling = FloatFormatHandling.String,
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            DateTimeZoneHandling = DateTimeZoneHandling.Unspecified,
        };

        public static void Save(Study st, string path)
        {
            st.Modified = System.DateTime.Now;
            var model = new FileModel { Study = st };
            foreach (var ds in st.Datasets)
            {
                // Timestamps are stored as DateTime ticks, so their time zone kind is lost and
                // Load rebuilds them as unspecified.
                var m = new SeriesModel { Source = ds.Series.Source, Ticks = Pack(ds.Series.T.Select(t => t.Ticks).ToArray()) };
                foreach (var ch in ds.Series.Channels)
                    m.Channels.Add(new ChannelModel { Name = ch.Name, Unit = ch.Unit, Quantity = ch.Quantity, Data = Pack(ch.V) });
                // A later dataset with the same Id overwrites the earlier series.
                model.Series[ds.Id] = m;
            }
            string jsonText = Newtonsoft.Json.JsonConvert.SerializeObject(model, Settings);
            string tmp = path + ".tmp";
            using (var fs = File.Create(tmp))
            using (var gz = new GZipStream(fs, CompressionLevel.Optimal))
            {
                byte[] bytes = Encoding.UTF8.GetBytes(jsonText);
                gz.Write(bytes, 0, bytes.Length);
            }

            // The target is replaced only after the compressed file is fully written and closed,
            // so a failed write leaves the old study file as it was.
            if (File.Exists(path))
                File.Replace(tmp, path, null);
            else
                File.Move(tmp, path);
        }

        public static Study Load(string path)
        {
            string jsonText;
            using (var fs = File.OpenRead(path))
            using (var gz = new GZipStream(fs, CompressionMode.Decompress))
            using (var sr = new StreamReader(gz, Encoding.UTF8))
                jsonText = sr.ReadToEnd();

            var model = Newtonsoft.Json.JsonConvert.DeserializeObject<FileModel>(jsonText, Settings);
            if (model == null || model.Format != FormatName)
                throw new InvalidDataException("This is not a Dratano Data Collation study.");
            // Only versions up to 1 are accepted.
            if (model.Version > 1)
                throw new InvalidDataException("This study was saved by a newer Dratano; please update Dratano to open it.");

            var st = model.Study;
            foreach (var ds in st.Datasets)
            {
                // Every dataset must have its series; series with no matching dataset are ignored.
                if (!model.Series.TryGetValue(ds.Id, out SeriesModel m))
                    throw new InvalidDataException("The data of '" + ds.Name + "' is missing from the study file.");
                long[] ticks = UnpackLong(m.Ticks);
                var s = new LabSeries { Source = m.Source, T = ticks.Select(t => new System.DateTime(t)).ToArray() };
                foreach (var cm in m.Channels)
                {
                    double[] v = UnpackDouble(cm.Data);
                    // Each channel must hold exactly one value per timestamp.
                    if (v.Length != ticks.Length)
                        throw new InvalidDataException($"The data of '{ds.Name}' is damaged ({cm.Name}).");
                    s.Channels.Add(new LabChannel { Name = cm.Name, Unit = cm.Unit, Quantity = cm.Quantity, V = v });
                }

                ds.Series = s;
                // Series channels with no setup of the same Key get a default setup; existing
                // setups are kept as they are.
                foreach (var c in s.Channels.Where(c => ds.Channels.All(x => x.Key != c.Name)))
                    ds.Channels.Add(new ChannelSetup
                    {
                        Key = c.Name, Name = c.Name, Unit = c.Unit, Quantity = c.Quantity 
                    });
            }

            return st;
        }

        private sealed class FileModel
        {
            public string Format = FormatName;
            public int Version = 1;
            public Study Study = new Study();
            public Dictionary<string, SeriesModel> Series = new Dictionary<string, SeriesModel>();
        }

        private sealed class SeriesModel
        {
            public string Source = "";
            public string Ticks = "";
            public List<ChannelModel> Channels = new List<ChannelModel>();
        }

        private sealed class ChannelModel
        {
            public Quantity Quantity;
            public string Name = "", Unit = "";
            public string Data = "";
        }

        private static string Pack(long[] a)
        {
            // BlockCopy copies the in-memory layout of the array, so three values give 24 bytes
            // and 32 Base64 characters.
            var b = new byte[a.Length * 8];
            System.Buffer.BlockCopy(a, 0, b, 0, b.Length);
            return System.Convert.ToBase64String(b);
        }

        private static string Pack(double[] a)
        {
            var b = new byte[a.Length * 8];
            System.Buffer.BlockCopy(a, 0, b, 0, b.Length);
            return System.Convert.ToBase64String(b);
        }

        private static long[] UnpackLong(string s)
        {
            byte[] b = System.Convert.FromBase64String(s);
            // Trailing bytes beyond a multiple of 8 are dropped.
            var a = new long[b.Length / 8];
            System.Buffer.BlockCopy(b, 0, a, 0, a.Length * 8);
            return a;
        }

        private static double[] UnpackDouble(string s)
        {
            byte[] b = System.Convert.FromBase64String(s);
            var a = new double[b.Length / 8];
            System.Buffer.BlockCopy(b, 0, a, 0, a.Length * 8);
            return a;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using APICommon;
using Core;
using Core.TrackDatasourceConfiguration;

namespace Tests.Stores
{
    /// <summary>
    /// A stand-in server playing the stores (its store role, with the repository's store configs)
    /// over a catalogue in a temp folder; Install puts its stores in place of the app's, as the
    /// app gets them at start from a backend that serves those configs.
    /// </summary>
    public sealed class StoreServer : IDisposable
    {
        public const string Header = "Id\tStores\tTitle\tMix\tArtist\tRemixer\tLabel\tGenre\tReleased\tPrice\tCurrency\tFormat\tBPM\tPreview\tCover\tChart\n";

        public readonly string Root;
        public readonly string Catalogue;
        public readonly string ConfigsFolder;
        private readonly Process _server;
        private int _writes;

        public StoreServer()
        {
            string folder = Path.Combine(Path.GetTempPath(), "lantarel-store-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            foreach (string file in Directory.GetFiles(RepositoryPath("stubs/StubServer/Store/sample")).Where(f => !f.EndsWith(".tsv")))
            {
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            }
            ConfigsFolder = Path.Combine(folder, "configs");
            Directory.CreateDirectory(ConfigsFolder);
            foreach (string file in Directory.GetFiles(RepositoryPath("stubs/StubServer/Store/configs")))
            {
                File.Copy(file, Path.Combine(ConfigsFolder, Path.GetFileName(file)));
            }
            Catalogue = Path.Combine(folder, "catalogue.tsv");
            WriteCatalogue("");

            _server = AppFixture.StartStubServer("--configs \"" + ConfigsFolder + "\" --catalogue \"" + Catalogue + "\"", out Root);
        }

        /// <summary>
        /// Rows of the catalogue, one string each with the header's columns tab-separated.
        /// </summary>
        public void WriteCatalogue(params string[] rows)
        {
            File.WriteAllText(Catalogue, Header + string.Join("\n", rows) + "\n");
            File.SetLastWriteTimeUtc(Catalogue, DateTime.UtcNow.AddSeconds(++_writes));
        }

        /// <summary>
        /// The app's store list as CreateDatasourceList builds it with this server as the backend.
        /// </summary>
        public List<TrackDatasource> CreateDatasourceList(ApplicationLogic app)
        {
            string backend = ApiUtils.RestServiceRootSecureUrl;
            ApiUtils.RestServiceRootSecureUrl = Root;
            try
            {
                return TrackDatasourceConfigFactory.CreateDatasourceList(app.GetApplicationSettings(), ApplicationLogic.GetCodeVersion());
            }
            finally
            {
                ApiUtils.RestServiceRootSecureUrl = backend;
            }
        }

        /// <summary>
        /// Gives the served configs a version above any the app has saved, so the backend sends
        /// them again.
        /// </summary>
        public void RaiseConfigVersions()
        {
            foreach (string file in Directory.GetFiles(ConfigsFolder))
            {
                File.WriteAllText(file, System.Text.RegularExpressions.Regex.Replace(File.ReadAllText(file), "<ConfigurationVersion>\\d+<", "<ConfigurationVersion>" + DateTime.UtcNow.Ticks + "<"));
            }
        }

        public static string RepositoryPath(string relative)
        {
            for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
            {
                string path = Path.Combine(dir.FullName, relative);
                if (Directory.Exists(path)) return path;
            }
            throw new DirectoryNotFoundException(relative);
        }

        public void Dispose()
        {
            if (!_server.HasExited) _server.Kill();
            Directory.Delete(Path.GetDirectoryName(Catalogue), true);
        }
    }
}

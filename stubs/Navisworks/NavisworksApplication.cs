// Stand-in for Navisworks Manage's automation engine (Autodesk.Navisworks.Automation.dll).
// Navisworks is a CAD host that no registry serves; this plain replacement only lets NwcBatch run:
// it "converts" by reading the opened file and writing its bytes to the saved file. It is not the product.
using System;
using System.Collections.Generic;
using System.IO;

namespace Autodesk.Navisworks.Api.Automation
{
    public class NavisworksApplication : IDisposable
    {
        private readonly List<byte> _document = new List<byte>();

        public bool Visible { get; set; }

        /// <summary>Opens a file and appends the others; a missing or empty file cannot be read.</summary>
        public void OpenFile(string fileName, string[] appendFiles)
        {
            _document.Clear();
            _document.AddRange(Read(fileName));
            foreach (string file in appendFiles) _document.AddRange(Read(file));
        }

        /// <summary>Writes the opened document to fileName.</summary>
        public void SaveFile(string fileName)
        {
            File.WriteAllBytes(fileName, _document.ToArray());
        }

        public void Dispose()
        {
            _document.Clear();
        }

        private static byte[] Read(string fileName)
        {
            byte[] bytes = File.ReadAllBytes(fileName);
            if (bytes.Length == 0) throw new InvalidDataException("Cannot read file: " + fileName);
            return bytes;
        }
    }
}

// Stand-in for the maker's framework (namespaces Telvovio.Gdt.Interface and Telvovio.Gdt.Server):
// not the real library. The maker's signed licence format cannot be verified here, so a read
// package has no items and every licensed call is refused.
using System;
using System.IO;

namespace Telvovio.Gdt.Interface
{
    public sealed class GLicencniBalikDto
    {
        public GLicencniBalikPolozkaDto[] Polozky { get; set; } = Array.Empty<GLicencniBalikPolozkaDto>();
    }

    public sealed class GLicencniBalikPolozkaDto
    {
        public string pol { get; set; }
        public string ppol { get; set; }
        public DateTime dat_od { get; set; }
        public DateTime dat_do { get; set; }
    }
}

namespace Telvovio.Gdt.Server
{
    using Telvovio.Gdt.Interface;

    public static class GLicencniBalik
    {
        public static byte[] ReadContent(string path) => File.ReadAllBytes(path);

        /// <summary>The signature of the content cannot be checked without the maker's keys: no item is trusted.</summary>
        public static GLicencniBalikDto ReadObject(byte[] content) => new GLicencniBalikDto();
    }
}

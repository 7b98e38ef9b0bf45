using System.Security.Cryptography;
using LorreVex.Engine;
using LorreVex.Engine.Catalog;
using LorreVex.Engine.Metadata;
using LorreVex.Engine.Records;
using LorreVex.Storage;
using Xunit;

namespace LorreVex.Tests;

// LORREVEX_DATA_DIR (the lab key's folder) is process-wide: tests that set it share one collection.
[Collection("Lab key")]
public class DiskScanTests
{
    [Fact]
    public void Image_with_crud_in_two_runs_out_of_order_is_found_as_one_file_and_extracted()
    {
        var crud = File.ReadAllBytes(TestData.File("crud.mdf"));
        var folder = TestData.NewFolder();
        var image = CrudDiskImage(folder);
        var output = Path.Combine(folder, "found.mdf");

        // The source is disposed before the extracted file is read back below.
        var (source, length, _) = DiskScanner.OpenSource(image);
        using (source)
        {
            var found = Assert.Single(DiskScanner.Assemble(source, DiskScanner.Scan(source, length, null)));
            Assert.Equal(FoundKind.DataFile, found.Kind);
            // crud.mdf's boot page is page 9, at byte 9 * 8192.
            Assert.Equal(BootPage.Parse(crud.AsSpan(9 * 8192, 8192))!.DatabaseName, found.Name);
            Assert.Equal(1, found.FileId);
            Assert.Equal(2, found.Fragments);
            Assert.Equal(crud.Chunk(8192).Count(p => p[0] == 1), found.Pages);
            // Extract returns the number of pages it wrote, which must match the count found.
            Assert.Equal(found.Pages, DiskScanner.Extract(source, found, output));
        }

        var extracted = File.ReadAllBytes(output);
        // The extracted file is compared as a prefix of crud.mdf; it may be shorter.
        Assert.True(extracted.AsSpan().SequenceEqual(crud.AsSpan(0, extracted.Length)));
        using var db = SqlDatabase.Open([output]);
        db.Scan();
        var catalog = CatalogReader.Read(db);
        var reader = new TableReader(db);
        int Rows(string name)
        {
            var table = catalog.Find("dbo", name)!;
            return reader.ReadRows(table, table.DataRowset!, new TableReadStats()).Count();
        }

        Assert.Equal(4, Rows("Employee"));
        Assert.Equal(8, Rows("tblDept"));
    }

    /// <summary>disk.img in <paramref name="folder"/>: random bytes with crud.mdf in two runs, out of order.</summary>
    internal static string CrudDiskImage(string folder)
    {
        var crud = File.ReadAllBytes(TestData.File("crud.mdf"));
        // 3 MiB of padding leaves room for both runs with random bytes between and around them.
        var disk = new byte[crud.Length + 3 * 1024 * 1024];
        // A fixed seed makes the image the same on every run.
        new Random(7).NextBytes(disk);
        // 200 pages, 1,638,400 bytes.
        const int split = 200 * 8192;
        // Pages 200 on first, pages 0-199 near the end; both at 512-byte, not 8 KiB, boundaries.
        crud.AsSpan(split).CopyTo(disk.AsSpan(512 * 1001));
        // The first part starts at crud.Length + 1,488,384, so the two runs never overlap.
        crud.AsSpan(0, split).CopyTo(disk.AsSpan(disk.Length - split - 512 * 37));
        var image = Path.Combine(folder, "disk.img");
        File.WriteAllBytes(image, disk);
        return image;
    }

    [Fact]
    public void Lab_image_opens_only_with_an_installed_key_and_gives_back_the_same_bytes()
    {
        var folder = TestData.NewFolder();
        Environment.SetEnvironmentVariable("LORREVEX_DATA_DIR", folder);
        try
        {
            using var rsa = RSA.Create(2048);
            var publicKey = Path.Combine(folder, "public.asql");
            File.WriteAllText(publicKey, rsa.ExportSubjectPublicKeyInfoPem());
            // A public key alone installs with a non-null result and cannot open images.
            Assert.NotNull(LabImage.InstallKey(publicKey));
            Assert.False(LabImage.CanOpen);
            var privateKey = Path.Combine(folder, "lab.asql");
            File.WriteAllText(privateKey, rsa.ExportPkcs8PrivateKeyPem());
            Assert.Null(LabImage.InstallKey(privateKey));
            Assert.True(LabImage.CanOpen);

            var data = new byte[2_500_000];
            new Random(3).NextBytes(data);
            var image = Path.Combine(folder, "image.ldf");
            using (var file = File.Create(image))
            using (var encrypting = LabImage.CreateEncryptingStream(file, rsa))
            {
                // Writes of 70,000 bytes, the last 50,000, so the data does not arrive at any
                // fixed block boundary.
                for (var i = 0; i < data.Length; i += 70_000)
                    encrypting.Write(data, i, Math.Min(70_000, data.Length - i));
            }

            var output = Path.Combine(folder, "out");
            Assert.Equal(data.Length, LabImage.DecryptFile(image, output, null, default));
            Assert.Equal(data, File.ReadAllBytes(output));

            var changed = File.ReadAllBytes(image);
            // Flipping one bit 100 bytes from the end must make decryption throw rather than
            // return changed bytes.
            changed[^100] ^= 1;
            File.WriteAllBytes(image, changed);
            Assert.ThrowsAny<CryptographicException>(() => LabImage.DecryptFile(image, output, null, default));
        }
        finally
        {
            Environment.SetEnvironmentVariable("LORREVEX_DATA_DIR", null);
        }
    }
}

using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Makes card images for the winscard stand-in, and keeps the tests out of the user's data folder.
/// The stand-in reads WINSCARD_CARD_FILE from the native environment, so it is set through libc.
/// </summary>
static class TestCard
{
    public static readonly string Folder = Directory.CreateTempSubdirectory("prinenix-tests").FullName;
    public static readonly string Image = Path.Combine(Folder, "card.bin");
    public static readonly byte[] Jpeg = [0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3, 0xFF, 0xD9];

    [DllImport("libc")] static extern int setenv(string name, string value, int overwrite);
    [DllImport("libc")] static extern int unsetenv(string name);

    [ModuleInitializer]
    internal static void Prepare()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Folder);
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    /// <summary>Writes the card's memory at the offsets ThaiIdCardReader reads, and plugs in the reader.</summary>
    public static void Insert(string citizenId = "1234567890121", byte[]? photo = null)
    {
        var memory = new byte[0x1579 + 100];
        var thai = Encoding.GetEncoding(874);
        thai.GetBytes(citizenId).CopyTo(memory, 0x0004);
        var name = thai.GetBytes("นาย#สมชาย##ใจดี");
        name.CopyTo(memory, 0x0011);
        Array.Fill(memory, (byte)0xFF, 0x0011 + name.Length, 100 - name.Length);
        (photo ?? Jpeg).CopyTo(memory, 379);
        thai.GetBytes("99/1#หมู่ที่ 4####ตำบลบางรัก#อำเภอเมืองนนทบุรี#จังหวัดนนทบุรี").CopyTo(memory, 0x1579);
        File.WriteAllBytes(Image, memory);
        setenv("WINSCARD_CARD_FILE", Image, 1);
    }

    public static void Remove() => File.Delete(Image);

    public static void Unplug() => unsetenv("WINSCARD_CARD_FILE");
}

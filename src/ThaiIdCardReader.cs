/*
 * Reads a citizen ID, name, address and photo from a smart card through the Windows smart card
 * API, always using the first reader listed. Each public call opens a context, connects in shared
 * mode and releases both before returning. GetState only probes whether a connect succeeds. Read
 * selects the card application, then issues binary reads at fixed offsets through ReadBinary,
 * which follows the 61xx GET RESPONSE exchange. Text is decoded with one code page and normalised,
 * the address is split by prefix, and the photo is returned as a JPEG data URI.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

internal static partial class ThaiIdCardReader
{
    private static readonly Encoding ThaiEncoding = Encoding.GetEncoding(874);
    /// <summary>
    /// Read sends this first, and every read that follows depends on it having been sent.
    /// </summary>
    private static readonly byte[] SelectThaiApplication =
    [
        0x00, 0xA4, 0x04, 0x00, 0x08,
        0xA0, 0x00, 0x00, 0x00, 0x54, 0x48, 0x00, 0x01
    ];

    private const int Success = 0;
    private const uint ScopeSystem = 2;
    private const uint ShareShared = 2;
    private const uint ProtocolT0 = 0x0001;
    private const uint ProtocolT1 = 0x0002;
    private const uint LeaveCard = 0;
    /// <summary>
    /// Read and GetState treat these two connect results as "no card", not as raw errors.
    /// </summary>
    private const int NoSmartCard = unchecked((int)0x8010_000C);
    private const int RemovedCard = unchecked((int)0x8010_0069);

    /// <summary>
    /// A missing reader throws from FirstReader, and any connect result other than the two no-card
    /// codes throws here.
    /// </summary>
    public static ReaderState GetState()
    {
        using var context = SmartCardContext.Create();
        var readerName = context.FirstReader();

        var result = Native.SCardConnect(
            context.Handle, readerName, ShareShared, ProtocolT0 | ProtocolT1,
            out var card, out _);
        if (result == Success)
        {
            Native.SCardDisconnect(card, LeaveCard);
            return new ReaderState(readerName, true);
        }

        if (result is NoSmartCard or RemovedCard)
        {
            return new ReaderState(readerName, false);
        }

        throw SmartCardException.FromResult("ตรวจสอบบัตรไม่สำเร็จ", result);
    }

    /// <summary>
    /// The protocol the reader negotiates, T=0 or T=1, goes to every Transmit call.
    /// </summary>
    public static ThaiIdCardData Read()
    {
        using var context = SmartCardContext.Create();
        var readerName = context.FirstReader();
        var result = Native.SCardConnect(
            context.Handle, readerName, ShareShared, ProtocolT0 | ProtocolT1,
            out var card, out var protocol);
        if (result != Success)
        {
            if (result is NoSmartCard or RemovedCard)
            {
                throw new SmartCardException("ไม่พบบัตรประชาชน กรุณาเสียบบัตรให้สุดแล้วลองอีกครั้ง");
            }

            throw SmartCardException.FromResult("เชื่อมต่อบัตรไม่สำเร็จ", result);
        }

        // The finally disconnects the card before the using declaration releases the context,
        // whether reading succeeds or throws.
        try
        {
            // The response status is not checked, so a failed select surfaces as a later read
            // error.
            Transmit(card, protocol, SelectThaiApplication);
            var citizenId = ReadText(card, protocol, 0x0004, 13).Replace(" ", string.Empty);
            var name = ReadText(card, protocol, 0x0011, 100);
            // The '#' separators are kept so that ParseAddress can split on them.
            var rawAddress = ReadText(card, protocol, 0x1579, 100, preserveSeparators: true);
            var address = ParseAddress(rawAddress);
            var photo = ReadPhoto(card, protocol);

            if (!Regex.IsMatch(citizenId, @"^\d{13}$"))
            {
                throw new SmartCardException("ข้อมูลเลขบัตรประชาชนไม่ถูกต้อง");
            }

            return new ThaiIdCardData(
                citizenId, name, address.Street, address.Subdistrict, address.District, address.Province, photo);
        }
        finally
        {
            Native.SCardDisconnect(card, LeaveCard);
        }
    }

    /// <summary>
    /// Without preserveSeparators, '#' becomes a space and whitespace runs collapse, so "A##B  C"
    /// gives "A B C".
    /// </summary>
    private static string ReadText(
        nint card,
        uint protocol,
        int offset,
        int length,
        bool preserveSeparators = false)
    {
        var bytes = ReadBinary(card, protocol, offset, length);
        // Unused bytes can be padding of NUL, 0xFF (decoded as U+F8C8 in this code page) or
        // spaces, which are trimmed from both ends.
        var text = ThaiEncoding.GetString(bytes).Trim('\0', '\uF8C8', ' ');
        return preserveSeparators
            ? text
            : Regex.Replace(text.Replace('#', ' '), @"\s+", " ").Trim();
    }

    private static byte[] ReadBinary(nint card, uint protocol, int offset, int length)
    {
        // The offset is sent high byte then low byte, so 0x1579 gives 0x15 and 0x79. The length is
        // cast to one byte and must stay within 0 to 255.
        var command = new byte[]
        {
            0x80, 0xB0,
            (byte)(offset >> 8), (byte)offset,
            0x02, 0x00, (byte)length
        };
        var response = Transmit(card, protocol, command);

        // Status 61xx means xx bytes are waiting, and GET RESPONSE asks for exactly that count.
        if (HasStatus(response, 0x61))
        {
            return ResponseData(Transmit(card, protocol,
                [0x00, 0xC0, 0x00, 0x00, response[^1]]));
        }

        if (HasStatus(response, 0x90, 0x00))
        {
            return ResponseData(response);
        }

        throw new SmartCardException("บัตรไม่ตอบกลับคำสั่งอ่านข้อมูล");
    }

    /// <summary>
    /// Reads 20 blocks of 255 bytes starting at 379, with the last at 5224, for 5100 bytes in all.
    /// It keeps the span from the first FF D8 through the next FF D9, the JPEG start and end
    /// markers.
    /// </summary>
    private static string? ReadPhoto(nint card, uint protocol)
    {
        try
        {
            var data = new List<byte>(5100);
            for (var block = 0; block < 20; block++)
            {
                data.AddRange(ReadBinary(card, protocol, 379 + block * 255, 255));
            }

            var source = data.ToArray();
            var start = FindSequence(source, [0xFF, 0xD8]);
            // Starting at start + 2 stops the end search from matching inside the start marker.
            // When start is -1 the search begins at 1, and the check below still returns null.
            var end = FindSequence(source, [0xFF, 0xD9], start + 2);
            if (start < 0 || end < 0)
            {
                return null;
            }

            var jpeg = source[start..(end + 2)];
            return "data:image/jpeg;base64," + Convert.ToBase64String(jpeg);
        }
        catch (SmartCardException)
        {
            // A card failure during the photo gives null, so Read still returns the other fields.
            return null;
        }
    }

    /// <summary>
    /// Returns the first match at or after startAt, with a negative startAt treated as 0. It
    /// returns -1 when there is no match or the sequence is longer than the source.
    /// </summary>
    private static int FindSequence(byte[] source, byte[] sequence, int startAt = 0)
    {
        for (var i = Math.Max(startAt, 0); i <= source.Length - sequence.Length; i++)
        {
            if (source.AsSpan(i, sequence.Length).SequenceEqual(sequence))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Non-empty parts are trimmed and sorted by prefix, and a later part of the same kind
    /// overwrites an earlier one. An unmatched part, including a province without its prefix, joins
    /// the street with spaces, while "อำเภอ X" gives district "X".
    /// </summary>
    private static AddressParts ParseAddress(string rawAddress)
    {
        var parts = rawAddress.Split(
            '#',
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var streetParts = new List<string>();
        var subdistrict = string.Empty;
        var district = string.Empty;
        var province = string.Empty;

        foreach (var part in parts)
        {
            if (TryAdministrativePart(part, ["ตำบล", "แขวง"], out var value))
            {
                subdistrict = value;
            }
            else if (TryAdministrativePart(part, ["อำเภอ", "เขต"], out value))
            {
                district = value;
            }
            else if (TryAdministrativePart(part, ["จังหวัด"], out value))
            {
                province = value;
            }
            else
            {
                streetParts.Add(part);
            }
        }

        return new AddressParts(
            string.Join(' ', streetParts),
            subdistrict,
            district,
            province);
    }

    /// <summary>
    /// The first prefix that matches ordinally wins, and value is the rest of the part, trimmed.
    /// </summary>
    private static bool TryAdministrativePart(
        string part,
        string[] prefixes,
        out string value)
    {
        foreach (var prefix in prefixes)
        {
            if (part.StartsWith(prefix, StringComparison.Ordinal))
            {
                value = part[prefix.Length..].Trim();
                return true;
            }
        }

        value = string.Empty;
        return false;
    }

    /// <summary>
    /// The send header carries the connected protocol, and the receive header is left empty.
    /// SCardTransmit sets length to the number of bytes received, at most 512, and only those are
    /// kept.
    /// </summary>
    private static byte[] Transmit(nint card, uint protocol, byte[] command)
    {
        var sendPci = new ScardIoRequest(protocol, (uint)Marshal.SizeOf<ScardIoRequest>());
        var response = new byte[512];
        var length = (uint)response.Length;
        var result = Native.SCardTransmit(
            card, ref sendPci, command, (uint)command.Length, IntPtr.Zero,
            response, ref length);
        if (result != Success)
        {
            throw SmartCardException.FromResult("อ่านข้อมูลจากบัตรไม่สำเร็จ", result);
        }

        return response[..(int)length];
    }

    /// <summary>
    /// The last two bytes are the status, and a null second byte accepts any value, as 61xx needs.
    /// </summary>
    private static bool HasStatus(byte[] response, byte first, byte? second = null)
    {
        return response.Length >= 2 &&
               response[^2] == first &&
               (second is null || response[^1] == second);
    }

    /// <summary>
    /// Strips the status only from a 9000 response, so a GET RESPONSE that again answers 61xx
    /// throws.
    /// </summary>
    private static byte[] ResponseData(byte[] response)
    {
        if (!HasStatus(response, 0x90, 0x00))
        {
            throw new SmartCardException("บัตรส่งสถานะข้อมูลไม่สำเร็จ");
        }

        return response[..^2];
    }

    private sealed class SmartCardContext : IDisposable
    {
        public nint Handle { get; }

        public SmartCardContext(nint handle)
        {
            Handle = handle;
        }

        public static SmartCardContext Create()
        {
            var result = Native.SCardEstablishContext(
                ScopeSystem, IntPtr.Zero, IntPtr.Zero, out var context);
            if (result != Success)
            {
                throw SmartCardException.FromResult("เปิดบริการ Smart Card ไม่สำเร็จ", result);
            }

            return new SmartCardContext(context);
        }

        /// <summary>
        /// The first call asks only for the length in chars, and a length of 1 or less means an
        /// empty list. The second call fills the NUL-separated names, and the first is returned.
        /// </summary>
        public string FirstReader()
        {
            var length = 0u;
            var result = Native.SCardListReaders(Handle, null, null, ref length);
            if (result != Success || length <= 1)
            {
                throw new SmartCardException("ไม่พบเครื่องอ่านบัตรประชาชน");
            }

            var buffer = new char[length];
            result = Native.SCardListReaders(Handle, null, buffer, ref length);
            if (result != Success)
            {
                throw SmartCardException.FromResult("อ่านรายชื่อเครื่องอ่านบัตรไม่สำเร็จ", result);
            }

            return new string(buffer).Split('\0', StringSplitOptions.RemoveEmptyEntries)[0];
        }

        public void Dispose()
        {
            Native.SCardReleaseContext(Handle);
        }
    }

    /// <summary>
    /// Matches the native send header: the protocol, then the header's own size in bytes.
    /// </summary>
    private readonly record struct ScardIoRequest(uint Protocol, uint PciLength);

    private static partial class Native
    {
        [LibraryImport("winscard.dll")]
        internal static partial int SCardEstablishContext(
            uint scope, nint reserved1, nint reserved2, out nint context);

        /// <summary>
        /// The UTF-16 entry point means lengths count chars, which matches the char buffer.
        /// </summary>
        [LibraryImport("winscard.dll", EntryPoint = "SCardListReadersW", StringMarshalling = StringMarshalling.Utf16)]
        internal static partial int SCardListReaders(
            nint context, string? groups, [Out] char[]? readers, ref uint length);

        [LibraryImport("winscard.dll", EntryPoint = "SCardConnectW", StringMarshalling = StringMarshalling.Utf16)]
        internal static partial int SCardConnect(
            nint context, string reader, uint shareMode, uint preferredProtocols,
            out nint card, out uint activeProtocol);

        [LibraryImport("winscard.dll")]
        internal static partial int SCardTransmit(
            nint card,
            ref ScardIoRequest sendPci,
            byte[] sendBuffer,
            uint sendLength,
            nint receivePci,
            [Out] byte[] receiveBuffer,
            ref uint receiveLength);

        [LibraryImport("winscard.dll")]
        internal static partial int SCardDisconnect(nint card, uint disposition);

        [LibraryImport("winscard.dll")]
        internal static partial int SCardReleaseContext(nint context);
    }
}

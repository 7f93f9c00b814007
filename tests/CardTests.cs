/*
 * Reads TestCard's card images through ThaiIdCardReader directly and through a CardMonitor started
 * by hand, without the web host. The monitor's events are polled with Until, since its background
 * loop notices inserts, removals and unplugging some time later.
 */
using Microsoft.Extensions.Logging.Abstractions;

public class CardTests
{
    [Fact]
    public void Card_reads_into_its_fields()
    {
        TestCard.Insert();

        var card = ThaiIdCardReader.Read();

        Assert.Equal("1234567890121", card.IdCardNumber);
        Assert.Equal("นาย สมชาย ใจดี", card.FullName);
        Assert.Equal(("99/1 หมู่ที่ 4", "บางรัก", "เมืองนนทบุรี", "นนทบุรี"), (card.Address, card.Subdistrict, card.District, card.Province));
        // The photo comes back as a JPEG data URL of the stored bytes.
        Assert.Equal("data:image/jpeg;base64," + Convert.ToBase64String(TestCard.Jpeg), card.Photo);
    }

    [Fact]
    public void Card_without_a_jpeg_has_no_photo()
    {
        // These bytes begin like a JPEG but are not the full image, and the reader returns no
        // photo.
        TestCard.Insert(photo: [0xFF, 0xD8, 1, 2, 3]);

        Assert.Null(ThaiIdCardReader.Read().Photo);
    }

    [Fact]
    public void Read_refuses_a_missing_card_and_a_bad_citizen_number()
    {
        TestCard.Insert("12345678901ab");
        Assert.Equal("ข้อมูลเลขบัตรประชาชนไม่ถูกต้อง", Assert.Throws<SmartCardException>(ThaiIdCardReader.Read).Message);

        TestCard.Remove();
        Assert.Equal("ไม่พบบัตรประชาชน กรุณาเสียบบัตรให้สุดแล้วลองอีกครั้ง", Assert.Throws<SmartCardException>(ThaiIdCardReader.Read).Message);
    }

    [Fact]
    public async Task Monitor_numbers_an_insert_and_a_removal()
    {
        TestCard.Insert();
        using var monitor = new CardMonitor(NullLogger<CardMonitor>.Instance);
        await monitor.StartAsync(CancellationToken.None);

        var inserted = await Until(() => monitor.LatestEvent, e => e is not null);
        // The first event after start is numbered 1. The removal makes it 2.
        Assert.Equal((1, true, "1234567890121"), (inserted!.Version, inserted.CardPresent, inserted.Card?.IdCardNumber));
        Assert.True(monitor.Health.CardPresent);

        TestCard.Remove();
        var removed = await Until(() => monitor.LatestEvent, e => e!.Version > 1);
        Assert.Equal((2, false, null), (removed!.Version, removed.CardPresent, removed.Card));
        Assert.Equal((true, false, 2L), (monitor.Health.ReaderAvailable, monitor.Health.CardPresent, monitor.Health.EventVersion));

        // Unsetting the card file variable makes the reader itself count as missing.
        TestCard.Unplug();
        var health = await Until(() => monitor.Health, h => !h.ReaderAvailable);
        Assert.Equal("ไม่พบเครื่องอ่านบัตรประชาชน", health.Message);
        await monitor.StopAsync(CancellationToken.None);
    }

    /// <summary>
    /// Tries at most 50 times, 100 ms apart (about 5 s). It then returns the last reading even if
    /// done never held, so the caller's assertion reports the failure.
    /// </summary>
    internal static async Task<T> Until<T>(Func<T> read, Func<T, bool> done)
    {
        for (var i = 0; i < 50 && !done(read()); i++)
            await Task.Delay(100);
        return read();
    }
}

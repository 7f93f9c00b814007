/*
 * Polls the card reader every half second on a background loop and turns changes in card presence
 * into numbered events. On insertion it reads the card and publishes the data. On removal or any
 * reader error it publishes a removal event. A health snapshot is refreshed on each poll, and both
 * results are guarded by one lock so request threads can read them while the loop runs.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

sealed class CardMonitor : BackgroundService
{
    private readonly ILogger<CardMonitor> _logger;
    private readonly object _sync = new();
    private bool _wasPresent;
    /// <summary>
    /// Rises by one per published event and is copied into the health snapshot, so a client can
    /// spot new events: insertion gives 1, removal gives 2.
    /// </summary>
    private long _version;
    private CardEvent? _latestEvent;
    private BridgeHealth _health = new(false, null, false, 0, "กำลังตรวจสอบเครื่องอ่านบัตร");

    public CardMonitor(ILogger<CardMonitor> logger) => _logger = logger;

    public CardEvent? LatestEvent
    {
        get
        {
            lock (_sync) return _latestEvent;
        }
    }

    public BridgeHealth Health
    {
        get
        {
            lock (_sync) return _health;
        }
    }

    /// <summary>
    /// Reads the card directly without touching the latest event or the version.
    /// </summary>
    public ThaiIdCardData ReadNow() => ThaiIdCardReader.Read();

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                var state = ThaiIdCardReader.GetState();
                lock (_sync)
                    _health = new BridgeHealth(true, state.ReaderName, state.CardPresent, _version, state.CardPresent ? "เสียบบัตรแล้ว" : "พร้อมอ่านบัตร");

                // Acting only on the absent-to-present edge means a card left inserted is read
                // once, not on every poll.
                if (state.CardPresent && !_wasPresent)
                {
                    var data = ThaiIdCardReader.Read();
                    lock (_sync)
                    {
                        _latestEvent = new CardEvent(++_version, true, data);
                        _health = _health with { EventVersion = _version, Message = "อ่านบัตรสำเร็จ" };
                    }
                }
                else if (!state.CardPresent && _wasPresent)
                {
                    lock (_sync)
                    {
                        _latestEvent = new CardEvent(++_version, false);
                        _health = _health with { EventVersion = _version, CardPresent = false, Message = "ถอดบัตรแล้ว" };
                    }
                }
                // Only this loop uses this flag, so it is kept outside the lock.
                _wasPresent = state.CardPresent;
            }
            catch (SmartCardException ex)
            {
                // An error counts as the card being gone, so a present card yields a removal event
                // and is read again once polling succeeds.
                var wasPresent = _wasPresent;
                _wasPresent = false;
                lock (_sync)
                {
                    if (wasPresent)
                    {
                        _latestEvent = new CardEvent(++_version, false);
                    }
                    _health = new BridgeHealth(false, null, false, _version, ex.Message);
                }
            }
            catch (Exception ex)
            {
                var wasPresent = _wasPresent;
                _wasPresent = false;
                lock (_sync)
                {
                    if (wasPresent)
                    {
                        _latestEvent = new CardEvent(++_version, false);
                    }
                    _health = new BridgeHealth(false, null, false, _version, ex.Message);
                }
                _logger.LogError(ex, "Smart card monitor failed");
            }
            // Stopping cancels this delay outside the try blocks, which ends the loop.
            await Task.Delay(500, stoppingToken);
        }
    }
}

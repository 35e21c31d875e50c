using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Alrefen.Bridge.Core.Fiscal;
using Alrefen.Bridge.Core.Logging;
using Alrefen.Bridge.Core.Signing.SoftPfx;
using Alrefen.Bridge.Core.Signing.Tokens;
using Alrefen.Signing;

namespace Alrefen.Bridge.Tests;

public sealed class FiscalLoggingPfxTests
{
    public static FiscalReceipt Receipt(string saleId, int dailySeq, string deviceId = "FP-1") => new(
        saleId, deviceId, "2026-12-10", dailySeq, DateTimeOffset.Parse("2026-12-10T10:00:00+01:00"),
        "Alrefen Demo", "Skopje", "Shop 1", "Main St 1", "4030999123456", "MK4030999123456",
        [new FiscalReceiptLine("Coffee", 2m, 60m, 120m, 18)], 120m, 0m, 0m, 120m, [new FiscalVatRate(18, 18.31m)], 0m);

    private sealed class MemoryChannel : IFiscalChannel
    {
        public List<FiscalReceipt> Pending { get; } = [];
        public List<FiscalisationReport> Reports { get; } = [];
        private int _lastSeq;

        public Task<IReadOnlyList<FiscalReceipt>> FetchPendingAsync(string deviceId, CancellationToken ct) =>
            Task.FromResult<IReadOnlyList<FiscalReceipt>>(Pending.Where(r => r.DeviceId == deviceId).ToList());

        public Task<bool> ReportFiscalisedAsync(FiscalisationReport report, CancellationToken ct)
        {
            Reports.Add(report);
            Pending.RemoveAll(r => r.SaleId == report.SaleId);
            return Task.FromResult(true);
        }

        public Task<FiscalNumberReservation> ReserveNumbersAsync(string deviceId, string businessDate, int size, CancellationToken ct)
        {
            var first = _lastSeq + 1;
            _lastSeq += size;
            return Task.FromResult(new FiscalNumberReservation("r" + first, deviceId, businessDate, first, _lastSeq));
        }
    }

    [Fact]
    public async Task FiscalTick_PrintsReportsAndTopsUpNumbers_AndStopsAtARefusedReceipt()
    {
        var channel = new MemoryChannel();
        channel.Pending.AddRange([Receipt("S1", 1), Receipt("S2", 2) with { Total = 999m }, Receipt("S3", 3)]);
        var driver = new SimulatorFiscalDriver();
        var queue = new FiscalJobQueue(new InMemoryFiscalJobStore());
        var blocks = new FiscalNumberBlocks(new InMemoryFiscalNumberBlockStore());
        var loop = new FiscalRunLoop(driver, channel, queue, blocks, "FP-1",
            new FiscalRunOptions { BlockSize = 20, LowWatermark = 5, Clock = () => DateTimeOffset.Parse("2026-12-10T09:00:00Z") });

        var tick = await loop.TickAsync(CancellationToken.None);

        Assert.Equal((3, 1, 1, "refused_2"), (tick.Run.Fetched, tick.Run.Printed, tick.Run.Reported, tick.Run.StoppedBecause));
        Assert.Equal(("S1", "SIM-000001", "simulator"), (channel.Reports[0].SaleId, channel.Reports[0].FiscalNo, channel.Reports[0].DriverName));
        Assert.Equal(FiscalReceiptElement.ClosingText, driver.Tape.Single().Layout[^1].Element);
        Assert.True(tick.Pulled);
        Assert.Equal(20, blocks.Remaining("FP-1", "2026-12-10"));
        Assert.False((await loop.TickAsync(CancellationToken.None)).Pulled);
    }

    [Fact]
    public async Task OfflineSales_TakeTheNextReservedNumber_OnceEach_UntilTheBlockRunsOut()
    {
        var blocks = new FiscalNumberBlocks(new InMemoryFiscalNumberBlockStore());
        var queue = new FiscalJobQueue(new InMemoryFiscalJobStore());
        blocks.Add(new FiscalNumberBlock("r1", "FP-1", "2026-12-10", 7, 8, 0));

        var first = FiscalOfflineSales.Queue(blocks, queue, Receipt("A", 0));
        var again = FiscalOfflineSales.Queue(blocks, queue, Receipt("A", 0));
        var second = FiscalOfflineSales.Queue(blocks, queue, Receipt("B", 0));

        Assert.Equal((7, 7, 8), (first!.Receipt.DailySeq, again!.Receipt.DailySeq, second!.Receipt.DailySeq));
        Assert.Null(FiscalOfflineSales.Queue(blocks, queue, Receipt("C", 0)));
        Assert.Throws<InvalidOperationException>(() => blocks.Add(new FiscalNumberBlock("r2", "FP-1", "2026-12-10", 8, 9, 0)));

        // The same sale queued twice at once still takes one number.
        var held = new HeldBlockStore();
        var heldBlocks = new FiscalNumberBlocks(held);
        var heldQueue = new FiscalJobQueue(new InMemoryFiscalJobStore());
        heldBlocks.Add(new FiscalNumberBlock("r1", "FP-1", "2026-12-10", 7, 8, 0));
        var queued = Task.Run(() => FiscalOfflineSales.Queue(heldBlocks, heldQueue, Receipt("A", 0)));
        held.Taking.Wait();
        var queuedAgain = Task.Run(() => FiscalOfflineSales.Queue(heldBlocks, heldQueue, Receipt("A", 0)));
        await Task.Delay(200);
        held.Release.Set();
        await Task.WhenAll(queued, queuedAgain);
        Assert.Equal(1, heldBlocks.Remaining("FP-1", "2026-12-10"));
    }

    /// <summary>Holds the save of the first number taken until the test lets it go.</summary>
    private sealed class HeldBlockStore : IFiscalNumberBlockStore
    {
        private readonly InMemoryFiscalNumberBlockStore _inner = new();

        public ManualResetEventSlim Taking { get; } = new();

        public ManualResetEventSlim Release { get; } = new();

        public IReadOnlyList<FiscalNumberBlock> Load() => _inner.Load();

        public void Save(IReadOnlyList<FiscalNumberBlock> blocks)
        {
            if (blocks.Any(b => b.NextSeq > b.FirstSeq) && !Taking.IsSet)
            {
                Taking.Set();
                Release.Wait();
            }

            _inner.Save(blocks);
        }
    }

    [Fact]
    public void LogBundle_HoldsOnlyRedactedText()
    {
        var directory = Path.Combine(Path.GetTempPath(), "alrefen-logs-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        var jws = "eyJhbGciOiJSUzI1NiJ9aaaaaaaa.eyJyZXF1ZXN0VGltZXN0YW1wIjoi.c2lnbmF0dXJlc2lnbmF0dXJlc2ln";
        File.WriteAllText(Path.Combine(directory, "bridge-1.log"),
            $"Authorization: Agent {Guid.NewGuid()}.s3cret jws {jws} sig t=1700000000,sig=abc_- \"agentSecret\":\"xyz\" {{\"password\":\"correct horse, battery\"}} pin 123456 kept");
        var zip = Path.Combine(directory, "bundle.zip");

        LogBundle.Create(directory, zip);

        using var archive = ZipFile.OpenRead(zip);
        var text = new StreamReader(archive.GetEntry("bridge-1.log")!.Open()).ReadToEnd();
        Assert.DoesNotContain("s3cret", text);
        Assert.DoesNotContain(jws, text);
        Assert.DoesNotContain("sig=abc", text);
        Assert.DoesNotContain("xyz", text);
        Assert.DoesNotContain("horse", text);
        Assert.DoesNotContain("123456", text);
        Assert.EndsWith("kept", text);
    }

    [Fact]
    public void PfxProvider_OpensWithItsPassword_SignsVerifiably_AndMapsAWrongPassword()
    {
        using var rsa = RSA.Create(2048);
        var certificate = new CertificateRequest("CN=Pfx Signer", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        var pfx = certificate.Export(X509ContentType.Pkcs12, "pa55");

        var provider = PfxTokenProvider.Load(pfx, new NetworkCredential("", "pa55").SecurePassword, "office.pfx");
        var token = Assert.Single(provider.List());
        var held = Assert.Single(provider.ListCertificates(token));
        using var session = provider.Login(token, null);
        var signature = session.SignRs256(held, "data"u8.ToArray(), null);

        Assert.True(CertificateRules.VerifyRs256(held.Certificate, "data"u8.ToArray(), signature));
        Assert.Equal(TokenErrorKind.PinIncorrect, Assert.Throws<TokenException>(() =>
            PfxTokenProvider.Load(pfx, new NetworkCredential("", "wrong").SecurePassword, "office.pfx")).Kind);
    }
}

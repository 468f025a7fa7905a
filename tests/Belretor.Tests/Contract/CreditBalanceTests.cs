/*
 * Checks that a credit balance is folded from usage rows under the trial pricing plus extra
 * credits.
 */
using Belretor.Domain;
using Xunit;

namespace Belretor.Tests.Contract;

public class CreditBalanceTests
{
    [Fact]
    public void The_balance_is_folded_from_its_spends()
    {
        var balance = CreditMeter.FromUsage(
            [new("pulse", 2, 4_000, 0), new("import_extract", 1, 20_000, 8_000), new("review", 0, 0, 0)],
            DeskPricing.Trial,
            extraCredits: 25);

        // The review row, with no calls or tokens, is absent. Calls sums 2 + 1 + 0 to 3.
        Assert.Equal(["Import extract", "Pulse"], balance.ByKind.Select(spend => spend.Label));
        Assert.Equal([70, 10], balance.ByKind.Select(spend => spend.Credits));
        Assert.Equal((80, 20, 45, 80, 3), (balance.Used, balance.PackUsed, balance.Remaining, balance.UsedPercent, balance.Calls));
    }
}

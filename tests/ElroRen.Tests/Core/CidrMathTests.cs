using ElroRen.Core;

namespace ElroRen.Tests.Core;

public class CidrMathTests
{
    [Fact]
    public void Subnet_in_the_middle_splits_the_whole_space_into_aligned_blocks()
    {
        // Адрес внутри сети приводится к её началу: 10.1.2.3/8 — это 10.0.0.0/8.
        Assert.Equal(
            ["0.0.0.0/5", "8.0.0.0/7", "11.0.0.0/8", "12.0.0.0/6", "16.0.0.0/4", "32.0.0.0/3", "64.0.0.0/2", "128.0.0.0/1"],
            CidrMath.SubtractFromAll(["10.1.2.3/8"]));
    }

    [Fact]
    public void Subnets_at_both_edges_and_outside_the_rest()
    {
        Assert.Equal(["128.0.0.0/2"], CidrMath.SubtractFromAll(["0.0.0.0/1", "192.0.0.0/2", "10.0.0.0/8"]));
    }

    [Fact]
    public void Invalid_entries_are_skipped()
    {
        // Nothing valid is subtracted, so the whole space remains.
        Assert.Equal(["0.0.0.0/0"],
            CidrMath.SubtractFromAll(["10.0.0.0", "/8", "10.0.0.0/33", "10.0.0.0/x", "fd00::/8", "host/8"]));
    }
}

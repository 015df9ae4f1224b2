/*
 * Progress of a copy, with a percentage that stays zero for unknown totals.
 */
namespace TorraRen.Services;

public readonly record struct CopyProgress(long Copied, long Total, double MbPerSec)
{
    public double Percent => Total <= 0 ? 0 : Copied * 100.0 / Total;
}

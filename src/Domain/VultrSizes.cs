namespace Renrelia.Hostpanel.Plugins.Vultr.Domain;

/// <summary>The conversions between the units Vultr states sizes in and the bytes the panel uses.</summary>
public static class VultrSizes
{
    /// <summary>The binary megabyte Vultr figures are expressed against.</summary>
    public const long BytesPerMegabyte = 1_048_576;

    /// <summary>The binary gigabyte Vultr figures are expressed against.</summary>
    public const long BytesPerGigabyte = 1_073_741_824;

    /// <summary>Reads a Vultr megabyte figure as bytes.</summary>
    /// <returns><see langword="null" /> when there is no figure to read, or it cannot be scaled.</returns>
    public static long? FromMegabytes(long? megabytes) => Scale(megabytes, BytesPerMegabyte);

    /// <summary>Reads a Vultr gigabyte figure as bytes.</summary>
    /// <returns><see langword="null" /> when there is no figure to read, or it cannot be scaled.</returns>
    public static long? FromGigabytes(long? gigabytes) => Scale(gigabytes, BytesPerGigabyte);

    /// <summary>Reports <paramref name="value" /> against the scale of <paramref name="bytesPerUnit" />.</summary>
    /// <remarks>
    ///   <para>A figure is never assumed to be representable: one negative or too large to scale is
    ///   reported as unknown rather than as an arithmetic fault, which would fail an answer that is
    ///   otherwise understood.</para>
    /// </remarks>
    private static long? Scale(long? value, long bytesPerUnit)
    {
        // The bound divides instead of multiplying, so the test cannot overflow itself. For
        // megabytes the largest figure accepted is long.MaxValue / 1,048,576 = 8,796,093,022,207,
        // and one more gives null. Zero is accepted.
        if (value is null or < 0 || value > long.MaxValue / bytesPerUnit)
        {
            return null;
        }

        // This cannot overflow once the bound has passed. For example, 25 gigabytes gives
        // 26,843,545,600 bytes.
        return value * bytesPerUnit;
    }
}

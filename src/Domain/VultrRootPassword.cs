namespace Renrelia.Hostpanel.Plugins.Vultr.Domain;

/// <summary>An instance's root password.</summary>
/// <remarks>
///   <para>Modelling the password as a type keeps it from being printed by accident — a
///   <see langword="record" />'s generated <c>ToString</c> would otherwise print it wherever a
///   diagnostic walks the structure.</para>
///   <para>Only the printed form hides the value; equality and deconstruction still use it.</para>
/// </remarks>
public sealed record VultrRootPassword(string Value)
{
    /// <summary>Writes the structure without the password itself.</summary>
    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        // A fixed mask shows whether a password is present but never its content or length.
        builder.Append("Value = ").Append(Value is null ? "null" : "***");
        // Returning true makes the generated ToString write a space before the closing brace.
        return true;
    }
}

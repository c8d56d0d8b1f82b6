namespace Renrelia.Hostpanel.Plugins.Vultr.Domain;

/// <summary>
/// The server name rules: at most 253 characters, dot-separated labels of
/// 1–63 lowercase letters, digits and hyphens, a label neither starting nor
/// ending with a hyphen.
/// </summary>
public static class VultrNames
{
  public const int MaxLength = 253;

  public const int MaxLabelLength = 63;

  private const char LabelSeparator = '.';

  private const char Hyphen = '-';

  public static bool IsValid(string name)
  {
    if (string.IsNullOrEmpty(name) || name.Length > MaxLength)
    {
      return false;
    }

    // Split keeps empty entries, so a leading, trailing or doubled dot yields an empty label,
    // which fails.
    return name.Split(LabelSeparator).All(IsValidLabel);
  }

  private static bool IsValidLabel(string label)
  {
    if (label.Length is > MaxLabelLength or 0
      || label[0] == Hyphen
      || label[^1] == Hyphen)
    {
      return false;
    }

    // Nothing is lowercased first, so "Web1" fails; only ASCII letters and digits pass.
    return label.All(character =>
      character is (>= 'a' and <= 'z') or (>= '0' and <= '9') or Hyphen);
  }
}

namespace FenmeNo.ModuleUpdater;

/// <summary>
/// A module update step failed; Code is the stable UPDATE_* code the caller reports.
/// </summary>
public sealed class ModuleUpdateException(string code) : Exception(code)
{
    public string Code { get; } = code;
}

namespace WELVORO.Api.Models;

/// <summary>The command catalogs build parameters by name; Default is the value a command fills in when the caller leaves it out.</summary>
public sealed partial record UiCommandParameterDto
{
    public UiCommandParameterDto() : this(null!, null!, false, null!, null!)
    {
    }

    public string? Default { get; init; }
}

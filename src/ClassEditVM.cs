/// <summary>
/// Carries the editable fields of one class record; BusinessPeriodId is nullable, so a class can be
/// saved without a period.
/// </summary>
public class ClassEditVM
{
	public long ClassId { get; set; }

    public string? ClassCode { get; set; } = "";

    public string ClassName { get; set; } = "";

    public long? BusinessPeriodId { get; set; }

    public string? ShortName { get; set; }

    public int DisplayOrder { get; set; }

    public string Status { get; set; } = "";

    public string? Remarks { get; set; }
}

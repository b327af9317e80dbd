namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

/// <summary>
/// The change-log schemas of the legacy timelines that carry text data.
/// </summary>
public static class ChangeLogSchemas
{
   public static readonly ChangeLogSchema Application = new(new("Application"));
   public static readonly ChangeLogSchema Document = new(new("Document"));
   public static readonly ChangeLogSchema ComputerUsage = new(new("ComputerUsage"));
   public static readonly ChangeLogSchema Tag = new(new("Tag"));
}

public record ChangeLogSchema(ChangeLogSchemaType Type);

public record ChangeLogSchemaType(string Name);

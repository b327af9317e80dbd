namespace Oblatix.ManicTime.Shared.Ui;

/// <summary>
/// Marks a UI request type; any access other than Default makes the request authenticate before
/// it runs.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public class UiRequestAttribute(UiRequestAccess access = UiRequestAccess.Default) : Attribute
{
   public UiRequestAccess Access { get; } = access;
}

public enum UiRequestAccess
{
   Default,
   Authenticated
}

/// <summary>
/// GetName takes no input and returns the same constant string on every call.
/// </summary>
internal class NameProvider
{
    public string GetName()
    {
        return "";
    }
}

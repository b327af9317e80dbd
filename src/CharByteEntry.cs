/// <summary>
/// One digit of a digit set paired with the value it stands for.
/// </summary>
internal record CharByteEntry<TChar, TValue>(TChar Char, TValue Value);

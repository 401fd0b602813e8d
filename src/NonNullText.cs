/*
 * Holds a string fixed at construction; the constructor rejects null, and only it sets Value, so
 * Value is never null.
 */
using System;

internal sealed class NonNullText
{
    private string _value;

    public string Value
    {
        get
        {
            return _value;
        }
        private set
        {
            _value = value;
        }
    }

    public NonNullText(string absolutePath)
    {
        if (absolutePath == null) 
            throw new ArgumentNullException("absolutePath");
        Value = absolutePath;
    }
}

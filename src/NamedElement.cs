using System;

/// <summary>
/// Base of the named nodes in w.cs.
/// </summary>
internal class NamedElement
{
    public readonly String name;

    public NamedElement(String name)
    {
        this.name = name;
    }
}

/// <summary>
/// A node value that FlaggedNode refers to.
/// </summary>
internal class ValueDescriptor
{
}

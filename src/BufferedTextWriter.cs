/*
 * Holds a MemoryStream and a StringBuilder, each created with a capacity the caller gives, plus a
 * settable label and enabled flag. The public Dispose and the finalizer both go through
 * Dispose(bool), each passing its own ValueTables flag, and Payload is disposed only when that
 * flag is true.
 */
using System;

internal sealed class BufferedTextWriter : System.IDisposable
{
	private string label;
	private System.IO.MemoryStream payload;
	private System.Text.StringBuilder textBuilder;
	private bool isEnabled;
	public string Label
	{
		get
		{
			return label;
		}
		set
		{
			label = value;
		}
	}
	public System.IO.MemoryStream Payload
	{
		get
		{
			return payload;
		}
		private set
		{
			payload = value;
		}
	}
	public System.Text.StringBuilder TextBuilder
	{
		get
		{
			return textBuilder;
		}
		private set
		{
			textBuilder = value;
		}
	}
	public bool IsEnabled
	{
		get
		{
			return isEnabled;
		}
		set
		{
			isEnabled = value;
		}
	}
	public BufferedTextWriter(int streamCapacity, int builderCapacity)
	{
		Payload = new System.IO.MemoryStream(streamCapacity);
		TextBuilder = new System.Text.StringBuilder(builderCapacity);
	}
	public void Dispose()
	{
		Dispose(ValueTables.GetIntAt(5) != 0);
	}
	~BufferedTextWriter()
	{
		Dispose(ValueTables.GetIntAt(0) != 0);
	}
	private void Dispose(bool disposing)
	{
		if (disposing)
		{
			Payload.Dispose();
		}
	}
}

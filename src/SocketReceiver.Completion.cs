using System;

internal partial class SocketReceiver
{
	private bool finished;

	/// <summary>
	/// Goes on while the maximum is not reached and either the minimum is not reached or, where
	/// expected sequences were given, none of them has arrived yet.
	/// </summary>
	protected virtual void ReadCompletionFlag(out bool continueReceiving)
	{
		bool belowMaximum = !maximumLength.HasValue || totalReceived < maximumLength.Value;
		bool belowMinimum = minimumLength.HasValue && totalReceived < minimumLength.Value;
		continueReceiving = belowMaximum && (belowMinimum || (expectedSequences.Count > 0 && !SequenceArrived()));
	}

	private bool SequenceArrived()
	{
		foreach (System.Collections.Generic.List<byte> sequence in expectedSequences)
		{
			if (ByteSequence.IndexOf(receivedData, sequence) >= 0)
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Finishes the receive once: with the bytes received, or with an error when the peer closed
	/// before the minimum arrived or none of the expected sequences arrived.
	/// </summary>
	protected void Finish()
	{
		if (finished)
		{
			return;
		}
		finished = true;
		if (minimumLength.HasValue && totalReceived < minimumLength.Value)
		{
			Complete(propagateErrors, new ConnectionException(string.Format("The connection was closed after {0} of {1} bytes.", totalReceived, minimumLength.Value)));
		}
		else if (expectedSequences.Count > 0 && !SequenceArrived())
		{
			Complete(propagateErrors, new SocketOperationException("None of the expected byte sequences was received."));
		}
		else
		{
			Complete(receivedData, propagateErrors);
		}
	}
}

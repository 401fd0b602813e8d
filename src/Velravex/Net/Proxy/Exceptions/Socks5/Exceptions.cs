using System;
using System.Runtime.Serialization;

namespace Velravex.Net.Proxy.Exceptions.Socks5
{
	/// <summary>
	/// Represents the base class for the errors reported by a SOCKS5 proxy.
	/// </summary>
	[Serializable]
	public class Socks5Exception : CommunicationException
	{
		#region Constructor

		internal Socks5Exception(Exception inner) : this(inner.ToString())
		{
		}

		/// <summary>
		/// Initializes a new instance of the Socks5Exception class.
		/// </summary>
		internal Socks5Exception(string message) : base(message)
		{
		}

		#endregion
	}
}

namespace Velravex.Net.Proxy.Exceptions.Socks5
{
	#region using

	using System;
	using System.Runtime.Serialization;
	using Resources;

	#endregion

	/// <summary>
	/// Thrown when an attempt was made to connect to a server and the connection was refused.
	/// </summary>
	[Serializable]
	public class ConnectionRefusedByDestinationHostException : Socks5Exception
	{
		#region Constructor

		/// <summary>
		/// Initializes a new instance of the ConnectionRefusedByDestinationHostException class.
		/// </summary>
		internal ConnectionRefusedByDestinationHostException(string message) : base(message)
		{
		}

		#endregion
	}

	/// <summary>
	/// Thrown when an unsupported SOCKS5 command is requested.
	/// </summary>
	[Serializable]
	public class CommandNotSupportedException : Socks5Exception
	{
		#region Constructor

		/// <summary>
		/// Initializes a new instance of the CommandNotSupportedException class.
		/// </summary>
		internal CommandNotSupportedException(string message) : base(message)
		{
		}

		#endregion
	}

	/// <summary>
	/// Thrown when an unsupported SOCKS5 address type is requested.
	/// </summary>
	[Serializable]
	public class AddressTypeNotSupportedException : Socks5Exception
	{
		#region Constructor

		/// <summary>
		/// Initializes a new instance of the AddressTypeNotSupportedException class.
		/// </summary>
		internal AddressTypeNotSupportedException(string message) : base(message)
		{
		}

		#endregion
	}

	/// <summary>
	/// Thrown when the SOCKS5 time to live is exceeded. 
	/// </summary>
	[Serializable]
	public class TtlExpiredException : Socks5Exception
	{
		#region Constructor

		/// <summary>
		/// Initializes a new instance of the TtlExpiredException class.
		/// </summary>
		internal TtlExpiredException(string message) : base(message)
		{
		}

		#endregion
	}

	/// <summary>
	/// Thrown when the host is unreacheable. 
	/// </summary>
	[Serializable]
	public class HostUnreacheableException : Socks5Exception
	{
		#region Constructor

		/// <summary>
		/// Initializes a new instance of the HostUnreacheableException class.
		/// </summary>
		internal HostUnreacheableException(string message) : base(message)
		{
		}

		#endregion
	}

	/// <summary>
	/// Thrown when the network is unreacheable. 
	/// </summary>
	[Serializable]
	public class NetworkUnreacheableException : Socks5Exception
	{
		#region Constructor

		/// <summary>
		/// Initializes a new instance of the NetworkUnreacheableException class.
		/// </summary>
		internal NetworkUnreacheableException(string message) : base(message)
		{
		}

		#endregion
	}

	/// <summary>
	/// Thrown when the connection is not allowed by the proxy ruleset. 
	/// </summary>
	[Serializable]
	public class NotAllowedByRulesetException : Socks5Exception
	{
		#region Constructor

		/// <summary>
		/// Initializes a new instance of the NotAllowedByRulesetException class.
		/// </summary>
		internal NotAllowedByRulesetException(string message) : base(message)
		{
		}

		#endregion
	}

	/// <summary>
	/// Thrown when the proxy encountered a general failure.
	/// </summary>
	[Serializable]
	public class GeneralFailureException : Socks5Exception
	{
		#region Constructor

		/// <summary>
		/// Initializes a new instance of the GeneralFailureException class.
		/// </summary>
		internal GeneralFailureException(string message) : base(message)
		{
		}

		#endregion
	}
}

namespace Velravex.Net.Proxy.Exceptions
{
	[Serializable]
	public sealed class LicenseException : ComponentException
	{
		#region Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="LicenseException"/> class.
		/// </summary>
		internal LicenseException()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="LicenseException"/> class.
		/// </summary>
		/// <param name="message">The message.</param>
		internal LicenseException(string message) : base(message)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="LicenseException"/> class.
		/// </summary>
		/// <param name="message">The message.</param>
		/// <param name="inner">The inner.</param>
		internal LicenseException(string message, Exception inner) : base(message, inner)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="LicenseException"/> class.
		/// </summary>
		/// <param name="info">The info.</param>
		/// <param name="context">The context.</param>
		internal LicenseException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}

		#endregion
	}
}

namespace Velravex.Net.Proxy.Resources
{
	#region Class Header Comments

	/// <summary>
	/// A strongly-typed resource class, for looking up localized strings, etc.
	/// </summary>
	// This class was auto-generated by the StronglyTypedResourceBuilder
	// class via a tool like ResGen or Visual Studio.
	// To add or remove a member, edit your .ResX file then rerun ResGen
	// with the /str option, or rebuild your VS project.

	#endregion

	[System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
	internal class Strings
	{
		#region Member Variables

		private static global::System.Resources.ResourceManager resourceMan;

		private static global::System.Globalization.CultureInfo resourceCulture;

		#endregion

		#region Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="Strings"/> class.
		/// </summary>
		internal Strings()
		{
		}

		#endregion

		#region Properties

		/// <summary>
		/// Gets the cached ResourceManager instance used by this class.
		/// </summary>
		[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
		internal static global::System.Resources.ResourceManager ResourceManager
		{
			get
			{
				if (object.ReferenceEquals(resourceMan, null))
				{
					global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Velravex.Net.Proxy.Resources.Strings", typeof(Strings).Assembly);
					resourceMan = temp;
				}
				return resourceMan;
			}
		}

		/// <summary>
		/// Overrides the current thread's CurrentCulture property for all
		/// resource lookups using this strongly typed resource class.
		/// </summary>
		[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
		internal static global::System.Globalization.CultureInfo Culture
		{
			get { return resourceCulture; }
			set { resourceCulture = value; }
		}

		internal static string ConnectTimeoutMessage
		{
			get { return ResourceManager.GetString("ConnectTimeout", resourceCulture); }
		}

		internal static string HandshakeFailedMessage
		{
			get { return ResourceManager.GetString("HandshakeFailed", resourceCulture); }
		}

		internal static string InvalidStatusLineMessage
		{
			get { return ResourceManager.GetString("InvalidStatusLine", resourceCulture); }
		}

		internal static string IncompleteReplyMessage
		{
			get { return ResourceManager.GetString("IncompleteReply", resourceCulture); }
		}

		internal static string ConnectionRefusedMessage
		{
			get { return ResourceManager.GetString("ConnectionRefused", resourceCulture); }
		}

		internal static string ResourceMessage06
		{
			get { return ResourceManager.GetString("ResourceMessage06", resourceCulture); }
		}

		internal static string ReceiveTimeoutMessage
		{
			get { return ResourceManager.GetString("ReceiveTimeout", resourceCulture); }
		}

		internal static string SendTimeoutMessage
		{
			get { return ResourceManager.GetString("SendTimeout", resourceCulture); }
		}

		internal static string IdentdConnectionMessage
		{
			get { return ResourceManager.GetString("IdentdConnection", resourceCulture); }
		}

		internal static string IdentdAuthenticationMessage
		{
			get { return ResourceManager.GetString("IdentdAuthentication", resourceCulture); }
		}

		internal static string RequestRejectedOrFailedMessage
		{
			get { return ResourceManager.GetString("RequestRejectedOrFailed", resourceCulture); }
		}

		internal static string ResourceMessage12
		{
			get { return ResourceManager.GetString("ResourceMessage12", resourceCulture); }
		}

		internal static string UnknownReplyCodeMessage
		{
			get { return ResourceManager.GetString("UnknownReplyCode", resourceCulture); }
		}

		internal static string AcceptErrorMessage
		{
			get { return ResourceManager.GetString("AcceptError", resourceCulture); }
		}

		internal static string AddressTypeNotSupportedMessage
		{
			get { return ResourceManager.GetString("AddressTypeNotSupported", resourceCulture); }
		}

		internal static string HostUnreachableMessage
		{
			get { return ResourceManager.GetString("HostUnreacheable", resourceCulture); }
		}

		internal static string NetworkUnreachableMessage
		{
			get { return ResourceManager.GetString("NetworkUnreacheable", resourceCulture); }
		}

		internal static string NotAllowedByRulesetMessage
		{
			get { return ResourceManager.GetString("ConnectionNotAllowedByRuleset", resourceCulture); }
		}

		internal static string ResourceMessage15
		{
			get { return ResourceManager.GetString("ResourceMessage15", resourceCulture); }
		}

		internal static string TtlExpiredMessage
		{
			get { return ResourceManager.GetString("TTLExpired", resourceCulture); }
		}

		internal static string UnknownErrorMessage
		{
			get { return ResourceManager.GetString("UnassignedSocks5Exception", resourceCulture); }
		}

		internal static string CommandNotSupportedMessage
		{
			get { return ResourceManager.GetString("CommandNotSupported", resourceCulture); }
		}

		internal static string ConnectNotAllowedByRulesetMessage
		{
			get { return ResourceManager.GetString("ConnectNotAllowedByRuleset", resourceCulture); }
		}

		internal static string ConnectionRefusedByDestinationHostMessage
		{
			get { return ResourceManager.GetString("ConnectionRefusedByDestinationHost", resourceCulture); }
		}

		internal static string GeneralFailureMessage
		{
			get { return ResourceManager.GetString("GeneralSocksServerFailure", resourceCulture); }
		}

		internal static string ConnectHostUnreachableMessage
		{
			get { return ResourceManager.GetString("ConnectHostUnreachable", resourceCulture); }
		}

		internal static string CredentialsRefusedMessage
		{
			get { return ResourceManager.GetString("CredentialsRefused", resourceCulture); }
		}

		internal static string ConnectNetworkUnreachableMessage
		{
			get { return ResourceManager.GetString("ConnectNetworkUnreachable", resourceCulture); }
		}

		internal static string NoAcceptableMethodsMessage
		{
			get { return ResourceManager.GetString("NoAcceptableMethods", resourceCulture); }
		}

		internal static string ResourceMessage22
		{
			get { return ResourceManager.GetString("ResourceMessage22", resourceCulture); }
		}

		internal static string ResourceMessage23
		{
			get { return ResourceManager.GetString("ResourceMessage23", resourceCulture); }
		}

		internal static string ResourceMessage24
		{
			get { return ResourceManager.GetString("ResourceMessage24", resourceCulture); }
		}

		internal static string ResourceMessage25
		{
			get { return ResourceManager.GetString("ResourceMessage25", resourceCulture); }
		}

		internal static string ConnectTtlExpiredMessage
		{
			get { return ResourceManager.GetString("ConnectTtlExpired", resourceCulture); }
		}

		internal static string ConnectUnknownErrorMessage
		{
			get { return ResourceManager.GetString("ConnectUnknownError", resourceCulture); }
		}

		#endregion
	}
}

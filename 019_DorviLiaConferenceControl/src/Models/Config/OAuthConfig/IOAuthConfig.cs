using System;

namespace DorviLia.ConferenceControl.Models.Config.OAuthConfig
{
	/// <summary>
	/// An OAuth setting of the identity provider, compared by value.
	/// </summary>
	public interface IOAuthConfig<T> : IEquatable<T>
	{
	}

	/// <summary>
	/// The OAuth endpoints of this API, compared by value.
	/// </summary>
	public interface IOAuthEndpoints<T> : IEquatable<T>
	{
	}
}

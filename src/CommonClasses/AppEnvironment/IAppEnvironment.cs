using System.Text.Json.Serialization;

namespace CommonClasses.AppEnvironment
{
	/// <summary>
	/// Build takes no arguments and returns nothing, so it prepares state internally.
	/// </summary>
	public interface IAppEnvironment
	{
		/// <summary>
		/// тип среды (Server, Service)
		/// </summary>
		[JsonIgnore]
		string EnvType { get; }

		void Build();
	}
}

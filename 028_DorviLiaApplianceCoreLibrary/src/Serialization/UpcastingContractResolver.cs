/*
 * Makes Json.NET serialize TDerived, and its subclasses, with only the members TBase has, by
 * marking every other property as ignored.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace DorviLia.Appliance.Core.Library.Serialization
{
	public class UpcastingContractResolver<TDerived, TBase> : DefaultContractResolver where TDerived : TBase
	{
		/// <summary>
		/// Built once per resolver from a default serializer's contract for TBase, which must
		/// resolve to an object contract; the names are CLR member names, not JSON names.
		/// </summary>
		private readonly HashSet<string> baseProperties =
			(from p in ((JsonObjectContract) JsonSerializer.Create().ContractResolver.ResolveContract(typeof(TBase))).Properties
			 select p.UnderlyingName).ToHashSet();

		protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
		{
			var props = base.CreateProperties(type, memberSerialization);

			if (type == typeof(TDerived) || type.IsSubclassOf(typeof(TDerived)))
			{
				foreach (var prop in props)
				{
					if (!baseProperties.Contains(prop.UnderlyingName))
						prop.Ignored = true;
				}
			}

			return props;
		}
	}
}

/*
 * Settings for KnownTypesHelper scans; the copy constructor copies the two filter flags but leaves
 * IncludeType null, and a null source keeps the defaults.
 */
using System;

namespace Obrotro.Networking.WebSocket.Core
{
	public sealed class KnownTypesOptions
	{
		public Func<Type, KnownTypesOptions, bool> IncludeType;
		public bool FilterByDataContractAttribute = true;
		public bool FilterByOperationContractAttribute = true;

		public KnownTypesOptions() { }
		public KnownTypesOptions(KnownTypesOptions source)
		{
			if (source == null) { return; }

			FilterByDataContractAttribute = source.FilterByDataContractAttribute;
			FilterByOperationContractAttribute = source.FilterByOperationContractAttribute;
		}
	}
}

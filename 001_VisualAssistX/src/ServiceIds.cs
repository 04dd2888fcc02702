/*
 * Holds the service GUID both as a compile-time string constant and as a parsed Guid value.
 */
using System;

namespace DradaVia.VisualAssist
{
	internal static class ServiceIds
	{
		public const string ServiceGuidText = "63bbd0d0-98ce-4ad4-b66d-45f1cdf72454";

		public static readonly Guid ServiceGuid = new Guid(ServiceGuidText);
	}
}

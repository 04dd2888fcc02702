using System;
using System.Diagnostics;
using System.Linq;
using Microsoft.VisualStudio.Utilities;
using DradaVia.VisualAssist.Interop;

namespace DradaVia.VisualAssist
{
	internal static class ContentTypeHelper
	{
		// the content types Visual Assist works in: C/C++, C#, VB, web and XAML
		private static readonly string[] s_supportedContentTypes =
		{
			"C/C++", "CSharp", "Basic", "HTML", "HTMLX", "Razor.C#", "Razor.VB", "XAML"
		};

		internal static bool IsCSharp(IContentType ct)
		{
			// IsOfType also accepts content types derived from the named one.
			return ct != null && ct.IsOfType("CSharp");
		}

		internal static bool IsSupportedContentType(IContentType ct)
		{
			return ct != null && s_supportedContentTypes.Any(ct.IsOfType);
		}

		/// <summary>Logs an issue in the calling method when the condition does not hold; returns the condition.</summary>
		internal static bool Issue(bool condition)
		{
			// Frame 1 is the method that called Issue. A missing method name still logs, as "()".
			if (!condition)
				Logger.Log("#VCS ISSUE in " + GetMethodName(new StackFrame(1).GetMethod()?.Name));
			return condition;
		}

		internal static string GetMethodName(string name)
		{
			return name + "()";
		}

		internal static void ShowError(Exception e)
		{
			// Nothing is written when the service is not available.
			VaManagedService.Get()?.WriteToLog("ERROR: VaMef Exception Caught:\n" + e.Message + "\nCallstack:\n" + e.StackTrace + "\n");
		}
	}

	internal static class Logger
	{
		internal static void Log(string message)
		{
			VaManagedService.Get()?.WriteToLog(message);
		}
	}
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using VAX_arm64.Interop;
using DradaVia.VisualAssist.Interop;

namespace DradaVia.VisualAssist
{
	internal class TextBuilder
	{
		readonly StringBuilder builder = new StringBuilder();

		[Conditional("DEBUG")]
		public void AppendLine(string line)
		{
			builder.AppendLine(line);
		}

		[Conditional("DEBUG")]
		public void Append(string text)
		{
			builder.Append(text);
		}

		public string GetText()
		{
			return builder.ToString();
		}

		public int GetLength()
		{
			return builder.Length;
		}
	}

	internal static class QuickInfoUtils
	{
		const string LogPrefix = "#QI ";
		static readonly Lazy<Regex> wordRegex = new Lazy<Regex>(() => new Regex(@"[\w^\d]\w*", RegexOptions.Compiled));
		static readonly Lazy<Regex> labelRegex = new Lazy<Regex>(() => new Regex("^\\s*\\w+[:]\\s", RegexOptions.Compiled));

		static readonly Lazy<Version> processVersion = new Lazy<Version>(
			() =>
				{
					var versionInfo = Process.GetCurrentProcess().MainModule.FileVersionInfo;

					return new Version(versionInfo.FileMajorPart, versionInfo.FileMinorPart, versionInfo.FileBuildPart, versionInfo.FilePrivatePart);
				});


		/// <summary>Default filter for identifiers.</summary>
		public static Regex GetWordRegex() => wordRegex.Value;

		public static Regex GetLabelRegex() => labelRegex.Value;

		/// <summary>Gets the VS1XXXX version.</summary>
		public static Version GetAssemblyVersion() => processVersion.Value;

		/// <summary>Finds identifiers in a string.</summary>
		/// <param name="text">Text to search.</param>
		/// <returns>Collection of Match objects.</returns>
		public static IEnumerable<Match> EnumerateWordMatches(string text)
		{
            for (var match = wordRegex.Value.Match(text); match?.Success == true; match = match.NextMatch())
			{
				yield return match;
			}
		}

		/// <summary>Finds identifiers in a string.</summary>
		/// <param name="text">Text to search.</param>
		/// <returns>Collection of Match objects.</returns>
		public static MatchCollection MatchWordCollection(string text) => wordRegex.Value.Matches(text);

		/// <summary>
		///     Removes any property stored under the given key and, if the value is not null, stores the value under it.
		/// </summary>
		public static void SetQuickInfoProperty(this IPropertyOwner owner, VaQIProperty key, object value)
		{
			owner.Properties.RemoveProperty(key);

			if (value != null)
			{
				owner.Properties.AddProperty(key, value);
			}
		}

		/// <summary>Gets selected word with position.</summary>
		/// <returns>Selected word.</returns>
		public static string GetWordAt(SnapshotPoint point)
		{
			return GetWordAtPosition(point, out _, out _);
		}

		/// <summary>Gets selected word with position.</summary>
		/// <param name="indexInDocument">Index of string in the document.</param>
		/// <param name="length">Length of string in the document.</param>
		/// <returns>Selected word.</returns>
		public static string GetWordAtPosition(SnapshotPoint point, out int indexInDocument, out int length)
		{
			try
			{
				var line = point.GetContainingLine();

                var lineText = line != null ? line.GetText() : null;

				// check if string has content
				if (!string.IsNullOrEmpty(lineText))
				{
					// get relative index in line
					var relativeIndex = point.Position - line.Start.Position;

					// iterate over all identifiers in line
					foreach (var match in EnumerateWordMatches(lineText))
					{
						// identifier contains index -> match
						if (relativeIndex >= match.Index && relativeIndex <= match.Index + match.Length)
						{
							indexInDocument = line.Start.Position + match.Index;
							length = match.Length;

							return match.Value;
						}

						// stop iteration if not matched
						if (match.Index > relativeIndex)
						{
							break;
						}
					}
				}
			}
			catch
			{
				// skip parsing errors
			}

			indexInDocument = -1;
			length = -1;

			return null;
		}

		/// <summary>
		///     Gets the property of a specified type specified by the key name. The method returns false if the property does
		///     not exist.
		/// </summary>
		/// <param name="value">The value of the property if it's exists.</param>
		/// <returns>
		///     True if the property exists and is the specified type or a derived type, otherwise false and
		///     <paramref name="value" /> is set to default(T).
		/// </returns>
		public static bool TryGetQuickInfoProperty<T>(this IPropertyOwner owner, VaQIProperty key, out T value)
		{
			return owner.Properties.TryGetProperty(key, out value);
		}

		/// <summary>
		///     Gets the property of a specified type specified by the key name. The method returns null if the property does
		///     not exist.
		/// </summary>
		/// <returns>The property of type T if found, otherwise default(T).</returns>
		public static T GetQuickInfoProperty<T>(this IPropertyOwner owner, VaQIProperty key)
		{
			TryGetQuickInfoProperty(owner, key, out T value);

			return value;
		}

		/// <summary>Checks if current VS version lies within the given bounds.</summary>
		/// <param name="minVersion">Lower bound version.</param>
		/// <param name="maxVersion">Upper bound version.</param>
		/// <returns>True if current VS version is within the given bounds.</returns>
		public static bool IsVersionInRange(int minVersion = 0, int maxVersion = int.MaxValue) => GetAssemblyVersion().Major >= minVersion && GetAssemblyVersion().Major <= maxVersion;

		/// <summary>Gets the class or method name brefore state machine generation.</summary>
		/// <param name="method">Method which is generated as state machine.</param>
		/// <returns>The name of the method or "" if not from sate machine.</returns>
		public static string GetTypeDisplayName(MethodBase method)
		{
			var typeName = method.DeclaringType.FullName;

			return typeName.Contains(">") || typeName.Contains("<") ? typeName.Split('<', '>')[1] : method.Name;
		}

		/// <summary>Returns the given cancellation token unchanged.</summary>
		public static CancellationToken CheckToken(this CancellationToken token)
		{
			return token;
		}

		/// <summary>Is cancellation requested on the token.</summary>
		public static bool IsCancelled(this CancellationToken token)
		{
			return token.IsCancellationRequested;
		}


		// DEBUG help

		/// <summary>Gets the name of the calling method.</summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static string GetCallerName()
		{
			try
			{
				return GetTypeDisplayName(new StackFrame(1, true).GetMethod());
			}
			catch
			{
				// nop
			}

			return "Getting method name failed!";
		}


		[Conditional("DEBUG_MESSAGES")]
		public static void TraceMessage(string format, params object[] args)
		{
		}

		[Conditional("DEBUG_MESSAGES")]
		public static void LogDebugMessage(string message)
		{
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[Conditional("DEBUG_MESSAGES")]
		public static void LogCallerDebug(string message)
		{
			try
			{
				GetTypeDisplayName(new StackFrame(1, true).GetMethod());
			}
			catch
			{
				// nop
			}
		}


		/// <summary>Checks if we are on the Main thread.</summary>
		public static bool IsOnUIThread() => ThreadHelper.CheckAccess();


		/// <summary>Checks if we are within a JoinableTask.</summary>
		public static bool IsWithinJoinableTask() => ThreadHelper.JoinableTaskFactory.Context.IsWithinJoinableTask;


		/// <summary>Display assert if not executing within JoinableTask.</summary>
		[Conditional("DEBUG")]
		public static void AssertJoinableTask(string message = "Not executing within JoinableTask!")
		{
			Debug.Assert(IsWithinJoinableTask(), message);
		}


		/// <summary>Assert if not called on the UI thread.</summary>
		/// <param name="message">Message to print with the assert.</param>
		[Conditional("DEBUG")]
		public static void AssertNotOnUIThread(string message = "Not executing on UI thread!")
		{
			Debug.Assert(ThreadHelper.CheckAccess(), message);
		}


		/// <summary>Assert if called on the UI thread.</summary>
		/// <param name="message">Message to print with the assert.</param>
		[Conditional("DEBUG")]
		public static void AssertOnUIThread(string message = "Executing on UI thread!")
		{
			Debug.Assert(!ThreadHelper.CheckAccess(), message);
		}


		/// <summary>Assert if it is called on an unexpected VS version.</summary>
		/// <param name="minVersion">Expected VS lower bound version.</param>
		/// <param name="maxVersion">Expected VS upper bound version.</param>
		/// <param name="message">Message to print with the assert.</param>
		[Conditional("DEBUG")]
		public static void AssertVersionRange(int minVersion = 0, int maxVersion = int.MaxValue, string message = "Executing on unexpected VS version!")
		{
			Debug.Assert(IsVersionInRange(minVersion, maxVersion), message);
		}


		public static async Task<TResult> CallOnUIThreadFuncAsync<TResult>(Func<TResult> func, CancellationToken? cancellationToken = null)
		{
			try
			{
				if (func == null || (cancellationToken.HasValue && cancellationToken.Value.IsCancellationRequested))
				{
					// NOP
				}
				else
				{
					await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

					if (cancellationToken.HasValue && cancellationToken.Value.IsCancellationRequested)
					{
						// NOP
					}
					else
					{
						return func();
					}
				}
			}
			catch (OperationCanceledException)
			{
				// Swallow exception
			}
			catch (AggregateException x)
			{
				x.Handle(inner => inner is OperationCanceledException);
			}
			catch (Exception x)
			{
				var message = $"ERROR: VaMef Exception Caught in VaQIUtils.CallOnUIThreadAsync(Func<TResult>) :\n{x.Message}\nCallstack:\n{x.StackTrace}\n";

				VaManagedService.Get()?.WriteToLog(message);
			}

			return default(TResult);
		}

		public static async Task CallOnUIThreadActionAsync(Action action, CancellationToken? cancellationToken = null)
		{
			try
			{
				if (action == null || (cancellationToken.HasValue && cancellationToken.Value.IsCancellationRequested))
				{
					// NOP
				}
				else
				{
					await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

					if (cancellationToken.HasValue && cancellationToken.Value.IsCancellationRequested)
					{
						// NOP
					}
					else
					{
						action();
					}
				}
			}
			catch (OperationCanceledException)
			{
				// Swallow exception
			}
			catch (AggregateException x)
			{
				x.Handle(inner => inner is OperationCanceledException);
			}
			catch (Exception x)
			{
				var message = $"ERROR: VaMef Exception Caught in VaQIUtils.CallOnUIThreadAsync(Action) :\n{x.Message}\nCallstack:\n{x.StackTrace}\n";

				VaManagedService.Get()?.WriteToLog(message);
			}
		}
	}
}

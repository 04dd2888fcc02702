/*
 * Builds Quick Info adornment models (containers, classified text, runs, images and breaks) and
 * reads them back in three ways: as flattened plain text, as trees of AdornmentNode wrappers, and
 * as a count of the descriptive lines they show. The Create* builders are reached through
 * AdornmentElementFactory, a MEF export that hands every element out as a plain object. Reading
 * goes through EnumerateTextLines for flat text fragments, EnumerateChildNodes for one level of
 * nodes (used by CountQuickInfoLines) and EnumerateNodesOfKind for a recursive search filtered by
 * ElementKind flags. Adornment-specific branches depend on IsVisualStudioVersion15OrLater;
 * otherwise values fall back to ToString or a reflected Text property or GetText method. Localized
 * labels that decide which lines are skipped are read by reflection and cached in static state
 * guarded by a lock.
 */
using Microsoft.VisualStudio.Core.Imaging;
using Microsoft.VisualStudio.Language.StandardClassification;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Adornments;
using Microsoft.VisualStudio.Text.Editor;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace DradaVia.VisualAssist
{
    #region IViewElement Factory Extensions

    /// <summary>
    /// Static helpers grouped in one class; AdornmentNode, AdornmentElementFactory and ElementKind
    /// are nested in it and call these helpers directly.
    /// </summary>
    internal class AdornmentHelpers
    {
        /// <summary>
        /// Lets a model stand in for another object: UnwrapOrSelf hands out Unwrap instead of the
        /// model itself when a model implements this.
        /// </summary>
        public interface IElementWrapper { object Unwrap { get; } }

        /// <summary>
        /// Every Create* helper passes its result through here, so callers receive either the new
        /// element or the object it wraps, always typed as object.
        /// </summary>
        internal static object UnwrapOrSelf<T>(T model)
        {
            return model is IElementWrapper wrapper ? wrapper.Unwrap : model;
        }

        internal static object CreateThematicBreak() => UnwrapOrSelf(new ThematicBreakElement());

        internal static object CreateContainer(ContainerElementStyle style, IEnumerable<object> elements) =>
            UnwrapOrSelf(new ContainerElement(style, elements));

        internal static object CreateStackedContainer(bool stacked,
            bool verticalPadding,
            IEnumerable<object> elements)
        {
            // Starts with no flags and ORs in one flag per true argument, e.g. stacked = true and
            // verticalPadding = false gives Stacked alone, and both false gives a container with
            // no style flags.
            ContainerElementStyle style = 0;
            if (stacked)
                style |= ContainerElementStyle.Stacked;
            if (verticalPadding)
                style |= ContainerElementStyle.VerticalPadding;
            return UnwrapOrSelf(new ContainerElement(style, elements));
        }

        internal static object CreateContainerFromParams(ContainerElementStyle style, params object[] elements) =>
            UnwrapOrSelf(new ContainerElement(style, elements));

        internal static object CreateClassifiedText(IEnumerable<ClassifiedTextRun> runs) =>
            UnwrapOrSelf(new ClassifiedTextElement(runs));

        /// <summary>
        /// Converts each item with an as cast and keeps the input order; an item of another type
        /// becomes a null entry in the list.
        /// </summary>
        internal static object CreateClassifiedTextFromObjects(IEnumerable<object> runs)
        {
            var runsList = new List<ClassifiedTextRun>();
            foreach (var run in runs)
                runsList.Add(run as ClassifiedTextRun);
            return UnwrapOrSelf(new ClassifiedTextElement(runsList));
        }

        internal static object CreateClassifiedTextFromRuns(params ClassifiedTextRun[] runs) => UnwrapOrSelf(new ClassifiedTextElement(runs));

        internal static object CreateClassifiedRunFromFlags(string classificationTypeName, string text, Action navigationAction, string tooltip, bool bold, bool italic, bool underline, bool useClassificationFont, bool useClassificationStyle)
        {
            // Builds the run style flag by flag, e.g. bold and underline true with the rest false
            // gives Bold | Underline, then delegates to CreateClassifiedRun.
            ClassifiedTextRunStyle style = 0;
            if (bold)
                style |= ClassifiedTextRunStyle.Bold;
            if (italic)
                style |= ClassifiedTextRunStyle.Italic;
            if (underline)
                style |= ClassifiedTextRunStyle.Underline;
            if (useClassificationFont)
                style |= ClassifiedTextRunStyle.UseClassificationFont;
            if (useClassificationStyle)
                style |= ClassifiedTextRunStyle.UseClassificationStyle;
            return CreateClassifiedRun(classificationTypeName, text, navigationAction, tooltip, style);
        }

        /// <summary>
        /// tooltip and style are optional; a style of 0 means no run style flags are set.
        /// </summary>
        internal static object CreateClassifiedRun(string classificationTypeName, string text, Action navigationAction, string tooltip = null, ClassifiedTextRunStyle style = 0) =>
            UnwrapOrSelf(new ClassifiedTextRun(classificationTypeName, text, navigationAction, tooltip, style));

        internal static object CreateClassifiedRunWithStyle(string classificationTypeName, string text, ClassifiedTextRunStyle style) =>
            UnwrapOrSelf(new ClassifiedTextRun(classificationTypeName, text, style));

        internal static object CreateHyperlink(string text, string tooltip, Action navigationAction) =>
            UnwrapOrSelf(ClassifiedTextElement.CreateHyperlink(text, tooltip, navigationAction));

        internal static object CreatePlainText(string text) => 
            UnwrapOrSelf(ClassifiedTextElement.CreatePlainText(text));

        internal static object CreateImage(ImageId imageId) => UnwrapOrSelf(new ImageElement(imageId));

        /// <summary>
        /// Splits text with StringReader.ReadLine, which accepts \n, \r\n or \r and drops the
        /// break; an empty string yields no lines and a trailing break adds no empty line, so
        /// "a\nb\n" gives "a" and "b". The reader is disposed when iteration ends or is abandoned.
        /// </summary>
        private static IEnumerable<string> GetTextContent(string text)
        {
            using (var reader = new StringReader(text))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    yield return line;
                }
            }
        }

        /// <summary>
        /// True only when a non-null view came back, so a missing factory service and a swallowed
        /// exception both report false.
        /// </summary>
        internal static bool TryCreateViewElement<T>(ITextView textView, object obj, out T view) where T : class
        {
            view = CreateViewElement<T>(textView, obj);
            return view != null;
        }

        internal static T CreateViewElement<T>(ITextView textView, object obj) where T : class
        {
            // Throws when called off the UI thread; this check sits before the try, so that
            // exception reaches the caller instead of being swallowed.
            ThreadHelper.ThrowIfNotOnUIThread("CreateViewElement");
            try
            {

                // The factory service is looked up on each call; if it is unavailable or anything
                // throws, control falls through to default, which is null under the class
                // constraint on T.
                if (MEF.VaExportProvider.TryGetService(out IViewElementFactoryService viewElementFactory))
                    return viewElementFactory.CreateViewElement<T>(textView, obj);
            }
            catch
            { }
            return default;
        }

        /// <summary>
        /// Maps one ElementKind flag to the type that represents it; None, All, combined flags or
        /// any other value give null.
        /// </summary>
        public static Type GetElementType(ElementKind which)
        {
            switch (which)
            {
                case ElementKind.String:
                    return typeof(string);
                case ElementKind.TextBuffer:
                    return typeof(ITextBuffer);
                case ElementKind.Container:
                    return typeof(ContainerElement);
                case ElementKind.Image:
                    return typeof(ImageElement);
                case ElementKind.ClassifiedText:
                    return typeof(ClassifiedTextElement);
                case ElementKind.ClassifiedRun:
                    return typeof(ClassifiedTextRun);
                case ElementKind.ThematicBreak:
                    return typeof(ThematicBreakElement);
                default:
                    return null;
            }
        }

        /// <summary>
        /// When GetElementType returns null the comparison with true fails, so combined kinds never
        /// match. AdornmentNode.IsImage and IsThematicBreak call this with the node's runtime type.
        /// </summary>
        internal static bool IsElementKindAssignable(ElementKind which, Type type)
        {
            var elementType = GetElementType(which);
            return elementType?.IsAssignableFrom(type) == true;
        }

        /// <summary>
        /// Recognizes adornment elements by the namespace prefix of the full type name, so any type
        /// in that namespace counts, including ones ElementKind has no flag for; null gives false.
        /// </summary>
        internal static bool IsAdornmentType(Type type = null)
        {
            if (type == null)
            {
                return false;
            }
            return type.FullName.StartsWith("Microsoft.VisualStudio.Text.Adornments.");
        }

        /// <summary>
        /// Each of these casts sets the out value to null when the model is of another type and
        /// returns whether the cast succeeded.
        /// </summary>
        internal static bool TryCastToContainer(object model, out ContainerElement container)
        {
            return (container = model as ContainerElement) != null;
        }
        internal static bool TryCastToClassifiedText(object model, out ClassifiedTextElement classifiedText)
        {
            return (classifiedText = model as ClassifiedTextElement) != null;
        }
        internal static bool TryCastToClassifiedRun(object model, out ClassifiedTextRun classifiedRun)
        {
            return (classifiedRun = model as ClassifiedTextRun) != null;
        }
        internal static bool IsThematicBreak(object model)
        {
            return model is ThematicBreakElement;
        }
        internal static bool TryCastToImage(object model, out ImageElement imageElement)
        {
            return (imageElement = model as ImageElement) != null;
        }

        /// <summary>
        /// Evaluated on every access, not cached. Any exception from the version lookup makes it
        /// false, which turns off the adornment branches in the enumerators below; a major version
        /// of 15 or higher, e.g. 16, gives true.
        /// </summary>
        internal static bool IsVisualStudioVersion15OrLater
        {
            get
            {
                try
                {
                    var v = QuickInfoUtils.GetAssemblyVersion();
                    return v.Major >= 15;
                }
                catch { }
                return false;
            }
        }

        /// <summary>
        /// Counts the descriptive lines a Quick Info model shows, leaving out labels, search links,
        /// images, breaks, overload counts and runs that use classification style. Any exception is
        /// written to the log and the count reached so far is returned, so a failure gives a
        /// partial or zero count rather than throwing.
        /// </summary>
        internal static int CountQuickInfoLines(object AdornmentModel)
        {
            int CommentLines = 0;
            try
            {
                // Falls back to the built-in label when the strings type or this resource cannot
                // be read. FirstOrDefault and the List constructors consume the lookups at once,
                // so every label is in hand before counting starts.
                string MacroExpandsToLabel = LookupResourceStrings("QuickInfo_MacroExpandsTo").FirstOrDefault() ?? MacroExpandsToFallbackLabel;
                var SearchLinkLabels = new List<string>(LookupResourceStrings("QuickInfo_DocumentationSearch", "QuickInfo_OnlineSearch"));
                var OverloadCountLabels = new List<string>(LookupResourceStrings("AdditionalOverloadPlural", "AdditionalOverloadSingular"));

                // Decides whether one text line counts: blank lines, lines starting with the macro
                // label and lines equal to a search link label, as given or trimmed, are left out.
                // With a label "Label", the line "  Label " is skipped.
                bool IsCountedLine(string code)
                {
                    if (string.IsNullOrWhiteSpace(code))
                    {
                        return false;
                    }
                    if (code.StartsWith(MacroExpandsToLabel))
                    {
                        return false;
                    }
                    foreach (string lineText in SearchLinkLabels)
                    {
                        if (code.Equals(lineText) || code.Trim().Equals(lineText))
                        {
                            return false;
                        }
                    }
                    return true;
                }

                // Counts the lines of a possibly multi-line string that pass IsCountedLine, e.g.
                // "a\n\nb" gives 2 because the empty middle line is skipped.
                int CountLines(string code)
                {
                    int lines = 0;
                    foreach (string line in GetTextContent(code))
                    {
                        if (IsCountedLine(line))
                            lines++;
                    }
                    return lines;
                }

                // Looks only at the direct children of the current AdornmentModel: a stacked
                // container gives one node per element, while a non-stacked container or a
                // classified text element is a single node whose text is built on demand.
                void CountNode()
                {
                    foreach (AdornmentNode element in EnumerateChildNodes(new AdornmentNode(null, AdornmentModel), true, true))
                    {
                        // Nodes that are classification-styled, navigable, images, breaks, the
                        // bold macro label or an overload count run add nothing to the count.
                        if (element.UsesClassificationStyle || element.IsNavigableText
                            || element.IsImage || element.IsThematicBreak
                            || element.HasLabel(MacroExpandsToLabel)
                            || element.MatchesTextPatterns(OverloadCountLabels))
                            continue;

                        // Nodes whose element is a string or text buffer have their text split and
                        // filtered line by line; every other kept node adds exactly one line,
                        // however long its text.
                        if (element.IsStringValue || element.IsTextBufferValue)
                            CommentLines += CountLines(element.Text);
                        else
                            CommentLines++;
                    }
                }

                // A string is also a sequence of chars, so it is excluded here and counted whole.
                // For any other sequence each item is counted in turn, and AdornmentModel is
                // reassigned because CountNode reads that captured variable.
                if (AdornmentModel is IEnumerable items && !(AdornmentModel is string))
                {
                    foreach (object item in items)
                    {
                        AdornmentModel = item;
                        CountNode();
                    }
                }
                else
                    CountNode();
            }
            catch (Exception ex)
            {
                // Logs the message and stack trace and then returns the partial count below.
                string message = "ERROR: VaMef Exception Caught (CountCommentLines):\n"
                                + ex.Message + "\nCallstack:\n" + ex.StackTrace + "\n";
                Interop.VaManagedService.Get().WriteToLog(message);
            }
            return CommentLines;
        }

        // The macro expansion's label when the VC strings can't be found.
        internal const string MacroExpandsToFallbackLabel = "Expands to:";

        /// <summary>
        /// Looks up localized strings from the static "Strings" type of the loaded VC assembly.
        /// </summary>
        static Type VcStringsType = null;
        /// <summary>
        /// Maps resource name to text and also stores null for a property that was read but missing
        /// or empty, so that name is not reflected again; the dictionary doubles as the lock for
        /// itself and VcStringsType.
        /// </summary>
        static readonly Dictionary<string, string> VcStrings = new Dictionary<string, string>();
        /// <summary>
        /// Yields the text of each named resource that exists and is non-empty, in argument order,
        /// so the result can be shorter than the input: two names with one missing give one string.
        /// As an iterator it runs only when enumerated, and the lock is held until the enumeration
        /// finishes or is disposed.
        /// </summary>
        internal static IEnumerable<string> LookupResourceStrings(params string[] stringNames)
        {
            // A null or empty argument yields nothing without taking the lock or touching the
            // cache.
            if (stringNames == null || stringNames.Length == 0)
            {
                yield break;
            }

            lock (VcStrings)
            {
                // The type search runs whenever VcStringsType is still null, so it is retried on
                // later calls while no matching assembly is loaded; once found, the type is kept
                // for the app domain.
                if (VcStringsType == null)
                {
                    // Try to find the VC strings type.
                    try
                    {
                        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                            if (assembly.FullName.StartsWith("Microsoft.VisualStudio.VC,"))
                            {
                                // GetTypes can throw for an assembly whose types fail to load; the
                                // outer catch then ends the whole search, leaving VcStringsType
                                // unset unless it was found earlier.
                                Type[] types = assembly.GetTypes();
                                foreach (Type type in types)
                                {
                                    if (type.Name.Equals("Strings"))
                                    {
                                        VcStringsType = type;
                                        // This break leaves only the type loop; the assembly loop
                                        // goes on.
                                        break; // foreach type
                                    }
                                } // foreach type
                            } // if assembly
                    }
                    catch
                    { }
                } // if not got type

                if (VcStringsType != null)
                    foreach (var name in stringNames) // These strings are stored in the VC assembly.
                    {
                        string text = null;
                        try
                        {
                            if (!VcStrings.TryGetValue(name, out text))
                            {
                                // Only a public static readable property of that name is used, and
                                // its value is turned into text with ToString; a missing property
                                // is cached as null.
                                PropertyInfo pi = VcStringsType.GetProperty(name, BindingFlags.Public | BindingFlags.Static);
                                if (pi != null && pi.CanRead)
                                    text = pi.GetValue(null, null)?.ToString();
                                VcStrings[name] = text;
                            }
                        }
                        catch { }
                        // Null or empty texts, whether just read or taken from the cache, are not
                        // yielded.
                        if (!string.IsNullOrEmpty(text))
                            yield return text;
                    }
            } // lock
        }

        /// <summary>
        /// Concatenates the fragments from EnumerateTextLines with no separator, so line breaks
        /// appear only where the text holds them or a stacked container inserts
        /// Environment.NewLine. A stacked container of classified texts "A" and "B" gives "A",
        /// NewLine, "B"; a non-stacked one gives "AB".
        /// </summary>
        internal static string ToPlainText(object model, bool includeAdornments = true, bool useReflectionText = true)
        {
            var stringBuilder = new StringBuilder();
            foreach (string content in EnumerateTextLines(model, includeAdornments, useReflectionText))
            {
                stringBuilder.Append(content);
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Yields one level of nodes below the owner's element, each parented to owner: strings and
        /// buffers give one node per line, and adornments give one node, or one per element for a
        /// stacked container. Other objects give one node per line of their ToString or reflected
        /// text. Nothing below that level is walked.
        /// </summary>
        private static IEnumerable<AdornmentNode> EnumerateChildNodes(AdornmentNode owner, bool includeAdornments = true, bool useReflectionText = true)
        {
            object value = owner.Element;
            if (value == null)
                yield break;

            // Each line node keeps the whole string as its element and only the single line as its
            // Text.
            if (value is string text)
            {
                foreach (string line in GetTextContent(text))
                    yield return new AdornmentNode(owner, line, value);
                yield break;
            }

            if (value is ITextBuffer textBuffer)
            {
                // Line nodes from a buffer carry the snapshot line as their element, so their Kind
                // is None and IsTextBufferValue is false.
                foreach (ITextSnapshotLine snapshotLine in textBuffer.CurrentSnapshot.Lines)
                    yield return new AdornmentNode(owner, snapshotLine.GetText(), snapshotLine);
                yield break;
            }

            Type type = value.GetType();
            // Adornment handling needs both the caller's flag and the version check; when either
            // fails, adornment objects go to the ToString and reflection path below.
            if (includeAdornments && IsVisualStudioVersion15OrLater && IsAdornmentType(type))
            {
                if (IsThematicBreak(value))
                {
                    yield return new AdornmentNode(owner, value);
                    yield break;
                }
                if (TryCastToClassifiedRun(value, out ClassifiedTextRun run))
                {
                    yield return new AdornmentNode(owner, value, run.Style.ToString(), run.Text, run.ClassificationTypeName, run.NavigationAction != null);
                    yield break;
                }
                if (TryCastToClassifiedText(value, out ClassifiedTextElement classifiedText))
                {
                    yield return new AdornmentNode(owner, () => ToPlainText(classifiedText, includeAdornments, useReflectionText), value);
                    yield break;
                }
                if (TryCastToContainer(value, out ContainerElement container))
                {
                    // A container without the Stacked flag is reported as one node whose Text is
                    // its joined plain text, computed only when read.
                    if (!container.Style.HasFlag(ContainerElementStyle.Stacked))
                    {
                        yield return new AdornmentNode(owner, () => ToPlainText(container, includeAdornments, useReflectionText), value);
                        yield break;
                    }
                    // Stacked elements become sibling nodes: a run keeps its style, text,
                    // classification and navigation flag, and anything else gets lazily computed
                    // plain text.
                    foreach (object element in container.Elements)
                    {
                        if (TryCastToClassifiedRun(element, out ClassifiedTextRun elementRun))
                            yield return new AdornmentNode(owner, element, elementRun.Style.ToString(), elementRun.Text, elementRun.ClassificationTypeName, elementRun.NavigationAction != null);
                        else
                            yield return new AdornmentNode(owner, () => ToPlainText(element, includeAdornments, useReflectionText), element);
                    }
                }
                // Any other adornment type, such as an image, yields no node here.
                yield break;
            }

            // Without reflection text, objects outside the cases above produce no nodes.
            if (!useReflectionText)
                yield break;

            string valueText = value.ToString();
            // A ToString equal to the type name is what Object.ToString returns, so a public Text
            // property is tried, or else a parameterless GetText method; a result that is not a
            // string counts as no text.
            if (string.Equals(valueText, type.ToString()))
            {
                valueText = null;
                PropertyInfo textProperty = type.GetProperty("Text");
                if (textProperty != null)
                {
                    valueText = textProperty.GetValue(value, null) as string;
                }
                else
                {
                    MethodInfo getTextMethod = type.GetMethod("GetText", Type.EmptyTypes);
                    if (getTextMethod != null)
                        valueText = getTextMethod.Invoke(value, null) as string;
                }
            }
            if (valueText == null)
                yield break;

            foreach (string line in GetTextContent(valueText))
                yield return new AdornmentNode(owner, () => line, value);
        }

        /// <summary>
        /// Flattens a model into text fragments in display order, recursing into sequences and
        /// containers, and leaves joining to the caller. Strings and buffers are tested before
        /// IEnumerable because a string is also a sequence of chars; snapshots, snapshot lines,
        /// adornments, ToString and reflection follow.
        /// </summary>
        internal static IEnumerable<string> EnumerateTextLines(object model, bool includeAdornments = true, bool useReflectionText = true)
        {
            if (model == null)
                yield break;

            if (model is string text)
            {
                yield return text;
                yield break;
            }

            if (model is ITextBuffer textBuffer)
            {
                yield return textBuffer.CurrentSnapshot.GetText();
                yield break;
            }

            // Plain sequences are flattened item by item with no separator, so a list of "a" and
            // "b" yields "a" then "b", which ToPlainText joins as "ab".
            if (model is IEnumerable items)
            {
                foreach (object item in items)
                    foreach (string itemText in EnumerateTextLines(item, includeAdornments, useReflectionText))
                        yield return itemText;
                yield break;
            }

            if (model is ITextSnapshot snapshot)
            {
                yield return snapshot.GetText();
                yield break;
            }

            if (model is ITextSnapshotLine snapshotLine)
            {
                yield return snapshotLine.GetText();
                yield break;
            }

            Type type = model.GetType();
            if (includeAdornments && IsVisualStudioVersion15OrLater && IsAdornmentType(type))
            {
                // A thematic break contributes no text.
                if (IsThematicBreak(model))
                    yield break;

                if (TryCastToClassifiedRun(model, out ClassifiedTextRun run))
                {
                    yield return run.Text;
                    yield break;
                }

                if (TryCastToClassifiedText(model, out ClassifiedTextElement classifiedText))
                {
                    foreach (ClassifiedTextRun textRun in classifiedText.Runs)
                        yield return textRun.Text;
                    yield break;
                }

                if (TryCastToContainer(model, out ContainerElement container))
                {
                    // In a stacked container a NewLine comes before every element except the
                    // first, so three elements give text, NewLine, text, NewLine, text; elements
                    // of a non-stacked container run together.
                    bool stacked = container.Style.HasFlag(ContainerElementStyle.Stacked);
                    bool first = true;
                    foreach (object element in container.Elements)
                    {
                        if (stacked)
                        {
                            if (first)
                                first = false;
                            else
                                yield return Environment.NewLine;
                        }
                        foreach (string elementText in EnumerateTextLines(element, includeAdornments, useReflectionText))
                            yield return elementText;
                    }
                }
                // Adornment types not matched above, such as images, contribute no text.
                yield break;
            }

            string modelText = model.ToString();
            // An overridden ToString is used as it is; only the default type-name result goes on
            // to reflection.
            if (!string.Equals(modelText, type.ToString()))
            {
                yield return modelText;
                yield break;
            }

            if (useReflectionText)
            {
                PropertyInfo textProperty = type.GetProperty("Text");
                if (textProperty != null)
                {
                    // Yields null when Text is not a string; StringBuilder.Append in ToPlainText
                    // ignores a null string.
                    yield return textProperty.GetValue(model, null) as string;
                    yield break;
                }
                MethodInfo getTextMethod = type.GetMethod("GetText", Type.EmptyTypes);
                if (getTextMethod != null)
                {
                    yield return getTextMethod.Invoke(model, null) as string;
                    yield break;
                }
            }
        }

        /// <summary>
        /// Stops at the first match, because Any ends the lazy walk as soon as one node is yielded.
        /// </summary>
        internal static bool HasNodeOfKind(object model, ElementKind which)
        {
            return EnumerateNodesOfKind(model, which).Any();
        }
        internal static IEnumerable<AdornmentNode> EnumerateNodesOfKind(object model, ElementKind which = ElementKind.All)
        {
            return EnumerateNodesOfKind(model, which, null);
        }
        /// <summary>
        /// Depth-first walk that yields each node whose Kind matches which, a parent before its
        /// children. Strings and buffers are leaves; a plain sequence yields no node for itself and
        /// walks its items; any other object yields its own node and then its container elements or
        /// classified runs.
        /// </summary>
        private static IEnumerable<AdornmentNode> EnumerateNodesOfKind(object model, ElementKind which, AdornmentNode owner)
        {
            if (model == null)
                yield break;

            if (model is string || model is ITextBuffer)
            {
                var valueNode = new AdornmentNode(owner, model);
                if (valueNode.MatchesKind(which))
                    yield return valueNode;
                yield break;
            }

            // Container elements are walked only when the version check passes; otherwise a
            // container yields just its own node.
            bool useAdornments = IsVisualStudioVersion15OrLater;
            AdornmentNode current = null;
            IEnumerable children = null;
            if (model is IEnumerable items)
            {
                children = items;
            }
            else
            {
                current = new AdornmentNode(owner, model);
                if (current.MatchesKind(which))
                    yield return current;
                if (useAdornments && TryCastToContainer(model, out ContainerElement container))
                    children = container.Elements;
            }

            if (children != null)
            {
                foreach (object child in children)
                {
                    if (child == null)
                        continue;
                    // Children outside the adornment namespace become leaf nodes directly;
                    // adornment children are walked recursively with the current node as their
                    // parent.
                    if (!IsAdornmentType(child.GetType()))
                    {
                        var childNode = new AdornmentNode(current, child);
                        if (childNode.MatchesKind(which))
                            yield return childNode;
                    }
                    else
                    {
                        foreach (AdornmentNode descendant in EnumerateNodesOfKind(child, which, current))
                            yield return descendant;
                    }
                }
            }
            else if (TryCastToClassifiedText(model, out ClassifiedTextElement classifiedText))
            {
                // Runs are reached only for a classified text element, since children stays null
                // for it; each non-null run becomes a node with its style, text, classification
                // and navigation flag.
                foreach (ClassifiedTextRun run in classifiedText.Runs)
                {
                    if (run == null)
                        continue;
                    var runNode = new AdornmentNode(current, run, run.Style.ToString(), run.Text, run.ClassificationTypeName, run.NavigationAction != null);
                    if (runNode.MatchesKind(which))
                        yield return runNode;
                }
            }
        }

        // Encapsulates a node of our adornment model.
        internal class AdornmentNode
        {
            public const string EmptyLabel = "";
            private object element;
            private AdornmentNode owner;
            private bool hasNavigationAction;
            private string runStyle;
            /// <summary>
            /// The node's text, built on the first read of Text and reused after that; each
            /// constructor supplies its own way of building it.
            /// </summary>
            private readonly Lazy<string> content;
            /// <summary>
            /// The node's kind, computed by WhichCase on the first read of Kind.
            /// </summary>
            private readonly Lazy<ElementKind> which;
            private string className;
            private Type elementType;

            /// <summary>
            /// General constructor: Text is the element's full plain text from ToPlainText with
            /// adornments and reflection on. element must not be null, since its runtime type is
            /// read at once.
            /// </summary>
            public AdornmentNode(AdornmentNode owner, object element)
            {
                Parent = owner;
                RunStyle = EmptyLabel;
                ClassificationTypeName = EmptyLabel;
                ContentType = element.GetType();
                HasNavigationAction = false;
                Element = element;
                content = new Lazy<string>(() => ToPlainText(element, true, true));
                which = new Lazy<ElementKind>(WhichCase);
            }
            // ClassifiedText/Container constructor
            public AdornmentNode(AdornmentNode owner, Func<string> text, object element)
            {
                Parent = owner;
                RunStyle = EmptyLabel;
                ClassificationTypeName = EmptyLabel;
                ContentType = element.GetType();
                HasNavigationAction = false;
                Element = element;
                // The supplied function runs only when Text is first read, so a node for a large
                // container costs nothing until its text is needed.
                content = new Lazy<string>(text);
                which = new Lazy<ElementKind>(ComputeKind);
            }
            // "code" constructor
            public AdornmentNode(AdornmentNode owner, string code, object element)
            {
                Parent = owner;
                RunStyle = EmptyLabel;
                ClassificationTypeName = EmptyLabel;
                ContentType = element.GetType();
                HasNavigationAction = false;
                Element = element;
                // Text is the given line as passed, not the element's full text.
                content = new Lazy<string>(() => code);
                which = new Lazy<ElementKind>(WhichCase);
            }
            // ClassifiedTextRun constructor
            public AdornmentNode(AdornmentNode owner, object element, string runStyle, string text, string className, bool hasNavigationAction)
            {
                Parent = owner;
                // RunStyle holds the style enum's ToString form, e.g. "Bold, Italic" for both
                // flags, and MatchesRunStyle compares against that exact string.
                RunStyle = runStyle;
                ClassificationTypeName = className;
                ContentType = element.GetType();
                HasNavigationAction = hasNavigationAction;
                Element = element;
                content = new Lazy<string>(() => text);
                which = new Lazy<ElementKind>(WhichCase);
            }

            public object Element
            {
                get => element;
                private set => element = value;
            }

            public AdornmentNode Parent
            {
                get => owner;
                private set => owner = value;
            }

            /// <summary>
            /// Counts parent links up to the root, so a root is 0 and its child 1; the chain is
            /// walked again on every read.
            /// </summary>
            public int Depth
            {
                get
                {
                    return Parent != null ? Parent.Depth + 1 : 0;
                }
            }

            /// <summary>
            /// Classifies the element by its runtime type into one ElementKind flag, or None for
            /// any other type, such as a snapshot line.
            /// </summary>
            ElementKind WhichCase()
            {
                if (TryGetContainer(out ContainerElement container))
                {
                    return ElementKind.Container;
                }
                if (TryGetClassifiedRun(out ClassifiedTextRun classifiedRun))
                {
                    return ElementKind.ClassifiedRun;
                }
                if (TryGetClassifiedText(out ClassifiedTextElement classifiedText))
                {
                    return ElementKind.ClassifiedText;
                }
                if (IsStringValue)
                {
                    return ElementKind.String;
                }
                if (IsTextBufferValue)
                {
                    return ElementKind.TextBuffer;
                }
                if (IsImage)
                {
                    return ElementKind.Image;
                }
                if (IsThematicBreak)
                {
                    return ElementKind.ThematicBreak;
                }
                return ElementKind.None;
            }

            /// <summary>
            /// All matches every node, even one of Kind None; otherwise any shared bit matches.
            /// Kind String (1) against StringOrTextBuffer (3) gives 1 &amp; 3 = 1, a match, while
            /// Kind None (0) matches no narrower filter.
            /// </summary>
            public bool MatchesKind(ElementKind which)
            {
                if (ElementKind.All == which)
                {
                    return true;
                }
                return (Kind & which) != 0;
            }

            /// <summary>
            /// True when the first run of this classified text, or of the first element of an
            /// exactly Wrapped container, has Bold as its only style and, if a label is given,
            /// exactly that text. A null label accepts any bold first run, and a Bold | Italic run
            /// does not count.
            /// </summary>
            internal bool HasLabel(string label = null)
            {
                bool FirstRunHasLabel(AdornmentNode node)
                {
                    if (node.TryGetClassifiedText(out ClassifiedTextElement classifiedText))
                    {
                        foreach (var run in classifiedText.Runs)
                        {
                            return run.Style == ClassifiedTextRunStyle.Bold && (label == null || run.Text.Equals(label));
                        }
                    }
                    return false;
                }

                if (FirstRunHasLabel(this))
                {
                    return true;
                }
                if (TryGetContainer(out ContainerElement container) && container.Style == ContainerElementStyle.Wrapped)
                {
                    foreach (var element in container.Elements)
                    {
                        return FirstRunHasLabel(new AdornmentNode(this, element));
                    }
                }
                return false;
            }

            internal bool TryGetContainer(out ContainerElement container)
            {
                return (container = Element as ContainerElement) != null;
            }

            internal bool TryGetClassifiedText(out ClassifiedTextElement classifiedText)
            {
                return (classifiedText = Element as ClassifiedTextElement) != null;
            }

            internal bool TryGetClassifiedRun(out ClassifiedTextRun classifiedRun)
            {
                return (classifiedRun = Element as ClassifiedTextRun) != null;
            }

            /// <summary>
            /// Succeeds only when source holds exactly one item: an empty or null source, or one
            /// with two or more items, gives false, e.g. three runs end the loop at the second
            /// item.
            /// </summary>
            private static bool TryFirst<T>(IEnumerable<T> source, out T element) where T : class
            {
                element = null;
                if (source == null)
                {
                    return false;
                }
                int i = 0;
                foreach (T item in source)
                {
                    if (++i > 1)
                    {
                        return false;
                    }
                    element = item;
                }
                return i == 1;
            }

            /// <summary>
            /// Applies only to an italic run with the Other classification, whether it is this
            /// node's run, the only run of a classified text or the only element of an exactly
            /// Wrapped container.
            /// </summary>
            public bool MatchesTextPatterns(IEnumerable<string> patterns)
            {
                bool RunMatches(ClassifiedTextRun run)
                {
                    if (run.Style.HasFlag(ClassifiedTextRunStyle.Italic) && PredefinedClassificationTypeNames.Other.Equals(run.ClassificationTypeName))
                    {
                        foreach (var text in patterns)
                        {
                            if (text.Contains("{0}"))
                            {
                                // The pattern is escaped so its text is matched literally, then
                                // the placeholder becomes one or more digits; the match is
                                // unanchored, so "{0} more" matches "+3 more".
                                var escaped = Regex.Escape(text);
                                escaped = escaped.Replace(Regex.Escape("{0}"), @"\d+");
                                if (Regex.IsMatch(run.Text, escaped))
                                {
                                    return true;
                                }
                                continue;
                            }
                            return text.Equals(run.Text);
                        }
                    }
                    return false;
                }

                if (TryGetClassifiedRun(out ClassifiedTextRun classifiedRun))
                    return RunMatches(classifiedRun);
                if (TryGetClassifiedText(out ClassifiedTextElement classifiedText))
                {
                    return TryFirst(classifiedText.Runs, out ClassifiedTextRun firstRun)
                        && RunMatches(firstRun);
                }
                if (TryGetContainer(out ContainerElement container) && container.Style == ContainerElementStyle.Wrapped)
                {
                    // Take the only element.
                    if (TryFirst(container.Elements, out object element))
                    {
                        return new AdornmentNode(this, element).MatchesTextPatterns(patterns);
                    }
                    return false;
                }
                return false;
            }

            /// <summary>
            /// True for a run with the UseClassificationStyle flag, a classified text with any such
            /// run, or an exactly Wrapped container with any element that qualifies, checked
            /// recursively.
            /// </summary>
            public bool UsesClassificationStyle
            {
                get
                {
                    if (TryGetClassifiedRun(out ClassifiedTextRun classifiedRun))
                    {
                        return classifiedRun.Style.HasFlag(ClassifiedTextRunStyle.UseClassificationStyle);
                    }
                    if (TryGetClassifiedText(out ClassifiedTextElement classifiedText))
                    {
                        foreach (var run in classifiedText.Runs)
                        {
                            if (run.Style.HasFlag(ClassifiedTextRunStyle.UseClassificationStyle))
                                return true;
                        }
                    }
                    else
                    {
                        if (TryGetContainer(out ContainerElement container) && container.Style == ContainerElementStyle.Wrapped)
                        {
                            foreach (var classifiedTextElement in container.Elements)
                            {
                                var element = new AdornmentNode(this, classifiedTextElement);
                                if (element.UsesClassificationStyle)
                                    return true;
                            }
                        }
                    }
                    return false;
                }
            }

            /// <summary>
            /// Uses IsNavigableRun on this run, on the only run of a classified text, or on the
            /// only element of an exactly Wrapped container.
            /// </summary>
            public bool IsNavigableText
            {
                get
                {
                    if (TryGetClassifiedRun(out ClassifiedTextRun run))
                        return IsNavigableRun(run);
                    
                    if (TryGetClassifiedText(out ClassifiedTextElement classifiedText))
                    {
                        return TryFirst(classifiedText.Runs, out ClassifiedTextRun firstRun) 
                            && IsNavigableRun(firstRun);
                    }
                    if (TryGetContainer(out ContainerElement container) && container.Style == ContainerElementStyle.Wrapped)
                    {
                        // Take the only element.
                        if (TryFirst(container.Elements, out object element))
                        {
                            return new AdornmentNode(this, element).IsNavigableText;
                        }
                        return false;
                    }
                    return false;
                }
            }

            /// <summary>
            /// Exact comparison that is null-safe: a null RunStyle never matches.
            /// </summary>
            public bool MatchesRunStyle(string style)
            {
                return RunStyle?.Equals(style) == true;
            }

            public bool MatchesClassificationType(string className)
            {
                return ClassificationTypeName?.Equals(className) == true;
            }

            /// <summary>
            /// Tests the runtime type stored at construction, so subclasses of the break and image
            /// elements also count.
            /// </summary>
            public bool IsThematicBreak
            {
                get
                {
                    return IsElementKindAssignable(ElementKind.ThematicBreak, ContentType);
                }
            }

            public bool IsImage
            {
                get
                {
                    return IsElementKindAssignable(ElementKind.Image, ContentType);
                }
            }

            public bool IsRoot
            {
                get
                {
                    return Parent == null;
                }
            }

            public bool IsStringValue
            {
                get
                {
                    return Element is string;
                }
            }
            public bool IsTextBufferValue
            {
                get
                {
                    return Element is ITextBuffer;
                }
            }

            public bool HasNavigationAction
            {
                get => hasNavigationAction;
                private set => hasNavigationAction = value;
            }
            public string RunStyle
            {
                get => runStyle;
                private set => runStyle = value;
            }
            public string Text
            {
                get => content.Value;
            }

            public ElementKind Kind
            {
                get => which.Value;
            }

            public string ClassificationTypeName
            {
                get => className;
                private set => className = value;
            }

            public Type ContentType
            {
                get => elementType;
                private set => elementType = value;
            }

            public string ContentTypeName
            {
                get
                {
                    return ContentType.Name;
                }
            }

            /// <summary>
            /// The search starts at this node's own element, which is itself a candidate, so a
            /// container node asked for Container returns true from its own kind.
            /// </summary>
            public bool HasDescendantOfKind(ElementKind which)
            {
                return HasNodeOfKind(Element, which);
            }

            private ElementKind ComputeKind()
            {
                return WhichCase();
            }

            /// <summary>
            /// A run is navigable only when it has a navigation action and the plain text
            /// classification.
            /// </summary>
            internal static bool IsNavigableRun(ClassifiedTextRun run)
            {
                return run.NavigationAction != null && PredefinedClassificationTypeNames.Text.Equals(run.ClassificationTypeName);
            }
        }

        /// <summary>
        /// MEF export that exposes the static builders through the interface; each member only
        /// forwards its arguments and returns the element as a plain object.
        /// </summary>
        [Export(typeof(MEF.IVaTextAdornmentElementFactory))]
        internal sealed class AdornmentElementFactory : MEF.IVaTextAdornmentElementFactory
        {
            public object CreateThematicBreakElement() => CreateThematicBreak();

            public object CreateContainerElement(bool stacked, bool verticalPadding, IEnumerable<object> elements) => CreateStackedContainer(stacked, verticalPadding, elements);

            public object CreateClassifiedTextElement(IEnumerable<object> runs) => CreateClassifiedTextFromObjects(runs);

            public object CreateClassifiedTextRun(string classificationTypeName, string text, Action navigationAction, string tooltip, bool bold, bool italic, bool underline, bool useClassificationFont, bool useClassificationStyle) =>
                CreateClassifiedRunFromFlags(classificationTypeName,
                    text,
                    navigationAction,
                    tooltip,
                    bold,
                    italic,
                    underline,
                    useClassificationFont,
                    useClassificationStyle);

            public object CreateHyperlinkElement(string text, string tooltip, Action navigationAction) => CreateHyperlink(text, tooltip, navigationAction);

            public object CreatePlainTextElement(string text) => CreatePlainText(text);

            public TView CreateViewElement<TView>(ITextView textView, object model) where TView : class => AdornmentHelpers.CreateViewElement<TView>(textView, model);

            /// <summary>
            /// Rebuilds the image id from its guid and numeric id before building the element.
            /// </summary>
            public object CreateImageElement(Guid guid, int id) => CreateImage(new ImageId(guid, id));
        }

        /// <summary>
        /// Bit flags so that kinds can be combined into filters. All is 255; StringOrTextBuffer is
        /// 1 | 2 = 3; AnyElement is 255 - 3 = 252, which covers Container through ThematicBreak (4
        /// + 8 + 16 + 32 + 64 = 124) plus bit 128, which no member names.
        /// </summary>
        [Flags]
        internal enum ElementKind : int
        {
            None = 0,
            String = 1,
            TextBuffer = 2,
            Container = 4,
            Image = 8,
            ClassifiedText = 16,
            ClassifiedRun = 32,
            ThematicBreak = 64,
            All = 255,
            StringOrTextBuffer = 3,
            AnyElement = 252,
        }
    }
    #endregion
}

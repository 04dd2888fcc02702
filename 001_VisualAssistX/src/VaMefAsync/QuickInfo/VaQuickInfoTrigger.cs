using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using DradaVia.VisualAssist.Interop;

namespace DradaVia.VisualAssist
{
	[Export(typeof(ITextViewCreationListener))]
	[ContentType("text")]
	[TextViewRole(PredefinedTextViewRoles.Editable)]
	[TextViewRole("CODEDEFINITION")]
	[TextViewRole(PredefinedTextViewRoles.EmbeddedPeekTextView)]
	internal sealed class VaQuickInfoTriggerViewCreationListener : ITextViewCreationListener
	{
		public void TextViewCreated(ITextView textView)
		{
			if (textView == null || quickInfoBroker == null)
			{
				var message = "ERROR: VaMef Initialization Error in VaQuickInfoTrigger.VsTextViewCreated";

				VaManagedService.Get()?.WriteToLog(message);

				return;
			}

			ThreadHelper.ThrowIfNotOnUIThread();

			// This singleton property is needed to keep an instance of this class alive as long as any IWpfTextView and the text view as long as the class is alive.
			textView.Properties.GetOrCreateSingletonProperty(() => new QuickInfoTrigger(textView, quickInfoBroker, joinableTaskContext, editorOptionsService.GlobalOptions));
		}

		[Import] internal IAsyncQuickInfoBroker quickInfoBroker;
		[Import] internal IEditorOptionsFactoryService editorOptionsService;
		[Import] internal Microsoft.VisualStudio.Threading.JoinableTaskContext joinableTaskContext;
	}
}

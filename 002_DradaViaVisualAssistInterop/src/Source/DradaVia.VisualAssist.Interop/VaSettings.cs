/*
 * Holds editor settings as plain properties with defaults, together with whether this instance was
 * created attached to Visual Assist. The only setter that raises an event is MiniHelpHeight's,
 * which raises OnCheckMinihelpHeight on every set. OnSettingsChanged is raised only when
 * FireSettingsChanged is called, so callers write their values first and then fire it.
 */
using System;

namespace DradaVia.VisualAssist.Interop
{
    public class VaSettings
    {
        private readonly bool _attachedToVA;
        private int _miniHelpHeight = 22;

        public VaSettings(bool attachedToVA)
        {
            _attachedToVA = attachedToVA;
        }

        public event EventHandler OnSettingsChanged;
        public event EventHandler OnCheckMinihelpHeight;

        public bool IsAttachedToVA()
        {
            return _attachedToVA;
        }

        public void FireSettingsChanged()
        {
            OnSettingsChanged?.Invoke(this, EventArgs.Empty);
        }

        public bool VaEnabled { get; set; } = true;
        public int IdeVersion { get; set; } = 17;
        public int IdeVersionMinor { get; set; } = 14;

        public bool EnableMiniHelp { get; set; } = true;
        public bool MiniHelpAtTop { get; set; } = true;

        public int MiniHelpHeight
        {
            get { return _miniHelpHeight; }
            set
            {
                _miniHelpHeight = value;
                // Raised even when the new height equals the old one.
                OnCheckMinihelpHeight?.Invoke(this, EventArgs.Empty);
            }
        }

        public bool EnableColumnIndicator { get; set; } = false;
        public int ColumnIndicatorColumn { get; set; } = 80;

        public bool EnableHighlightCurrentLine { get; set; } = true;
        public int CurrentLineVisualStyle { get; set; } = 1;
        public int CurrentLineBorderStyle { get; set; } = 1;
    }
}

/*
 * A bindable progress line. Text and State raise a change notification only when the new value
 * differs, so the view models can reassign states repeatedly without redundant UI updates.
 */
using Welletec.Pilot.SDK.Controls.Commands;

namespace CryptoProvider.Goskey.View
{
    public class ProgressMessage : PropertyChangedBase
    {
        private string _text;
        private ProgressMessageState _state;

        public string Text
        {
            get => _text;
            set
            {
                if (value == _text)
                {
                    return;
                }

                _text = value;
                NotifyOfPropertyChange(nameof(Text));
            }
        }

        public ProgressMessageState State
        {
            get => _state;
            set
            {
                if (value == _state)
                {
                    return;
                }

                _state = value;
                NotifyOfPropertyChange(nameof(State));
            }
        }
    }
}

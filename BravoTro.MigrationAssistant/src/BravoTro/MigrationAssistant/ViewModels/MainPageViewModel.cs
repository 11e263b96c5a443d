/*
 * Holds the visibility flags and texts that the migration page binds, one private field behind
 * each public property. Every setter goes through Set, which stores the value and raises
 * PropertyChanged with the property's own name. The flags fall into whole panels (the stackPanel*
 * group), per-section chevrons, per-item rows, per-item state icons, buttons and spinners, and the
 * strings fall into step texts and final-error texts. InitializeStepPanel returns only the
 * step-related subset to its starting values. Panel flags, the password spinner, the settings menu
 * flag and the final-error texts keep whatever they last held.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BravoTro.MigrationAssistant.ViewModels
{
    /// <summary>
    /// What MainPage.xaml binds: which panels, steps, icons and buttons show, and the texts of the
    /// steps. Each change is announced, so the page follows values set from worker threads too.
    /// </summary>
    public class MainPageViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Bindings subscribe here. Each raise carries only the name of the changed property, so a
        /// listener reads the new value back through that property's getter.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The compiler fills propertyName with the name of the property whose setter calls Set, so
        /// no setter passes it. The name raised is therefore the C# property name, and a XAML
        /// binding path must spell it exactly the same way.
        /// </summary>
        private void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // The new value is stored without comparing it to the old one, so every assignment
            // raises PropertyChanged. For example, setting Mailbox_Item1_Visible to false when it
            // is already false still raises one notification.
            field = value;
            // The delegate is copied to a local first, so an unsubscribe on another thread between
            // the null check and the call cannot leave the call with a null delegate.
            PropertyChangedEventHandler handler = PropertyChanged;
            // The event is null when nothing has subscribed, for example before any view binds
            // this object, and the value is then only stored.
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Starts the steps panel afresh: every step, icon, chevron, button and spinner in it
        /// hidden, and its texts cleared.
        /// </summary>
        public void InitializeStepPanel()
        {
            // Each assignment below is independent and raises its own notification, so a bound
            // view sees a run of separate changes rather than one reset; the order carries no
            // meaning. Afterwards every member touched here holds the same value as in a newly
            // created instance: bool fields default to false and string fields to null.
            Chevron_Mailbox_Active_Visible = false;
            Chevron_Outlook_Active_Visible = false;
            Chevron_Profile_Active_Visible = false;
            // State icons are cleared one flag at a time because nothing in this class keeps an
            // item's Active, Alert, Question and Tick flags exclusive of each other.
            Image_Mailbox_Item1_Active_Visible = false;
            Image_Mailbox_Item1_Alert_Visible = false;
            Image_Mailbox_Item1_Tick_Visible = false;
            Image_Mailbox_Item2_Active_Visible = false;
            Image_Mailbox_Item2_Alert_Visible = false;
            Image_Mailbox_Item2_Tick_Visible = false;
            Image_Outlook_Item1_Active_Visible = false;
            Image_Outlook_Item1_Alert_Visible = false;
            Image_Outlook_Item1_Question_Visible = false;
            Image_Outlook_Item1_Tick_Visible = false;
            Image_Outlook_Item2_Active_Visible = false;
            Image_Outlook_Item2_Alert_Visible = false;
            Image_Outlook_Item2_Question_Visible = false;
            Image_Outlook_Item2_Tick_Visible = false;
            Image_Profile_Item1_Active_Visible = false;
            Image_Profile_Item1_Alert_Visible = false;
            Image_Profile_Item1_Question_Visible = false;
            Image_Profile_Item1_Tick_Visible = false;
            Image_Profile_Item2_Active_Visible = false;
            Image_Profile_Item2_Alert_Visible = false;
            Image_Profile_Item2_Question_Visible = false;
            Image_Profile_Item2_Tick_Visible = false;
            Image_Profile_Item3_Active_Visible = false;
            Image_Profile_Item3_Alert_Visible = false;
            Image_Profile_Item3_Tick_Visible = false;
            // The item rows are hidden separately from their icons. Hiding a row alone would leave
            // its icon flags set, and they would show again as soon as the row is made visible.
            Mailbox_Item1_Visible = false;
            Mailbox_Item2_Visible = false;
            // Buttons are hidden here as well, so a button shown during an earlier pass through
            // the steps is not still visible when the panel starts again.
            NoOutlookExitButton_Visible = false;
            OutlookInstalledButton_Visible = false;
            Outlook_Item1_Visible = false;
            Outlook_Item1ab_Visible = false;
            Outlook_Item2Temp_Visible = false;
            Outlook_Item2_Visible = false;
            Outlook_Item2ab_Visible = false;
            Outlook_Item3ab_Visible = false;
            Profile_Item1_Visible = false;
            Profile_Item2Temp_Visible = false;
            Profile_Item2_Visible = false;
            Profile_Item3_Visible = false;
            RetryProfileButton_Visible = false;
            RunDesktopSetupButton_Visible = false;
            // The steps spinner is part of the reset, unlike PasswordLoadingImage_Visible, which
            // this method leaves as it is.
            StepsLoadingImage_Visible = false;
            // Texts are set to null rather than to an empty string, which matches the value the
            // fields hold before any assignment.
            Text_Mailbox_Item1_Value = null;
            Text_Mailbox_Item2_Value = null;
            Text_Outlook_Item1_Value = null;
            Text_Outlook_Item1a_Value = null;
            Text_Outlook_Item1b_Value = null;
            Text_Outlook_Item2_Value = null;
            Text_Outlook_Item2a_Value = null;
            Text_Outlook_Item2b_Value = null;
            Text_Outlook_Item3Link_Value = null;
            Text_Outlook_Item3a_Value = null;
            Text_Outlook_Item3b_Value = null;
            Text_Outlook_Item3c_Value = null;
            Text_Profile_Item1_Value = null;
            Text_Profile_Item2_Value = null;
            Text_Profile_Item3_Value = null;
        }

        /// <summary>
        /// There is one chevron flag for each of the three sections: Mailbox, Outlook and Profile.
        /// Each flag is independent, so showing one chevron does not hide another.
        /// </summary>
        private bool _chevron_Mailbox_Active_Visible;
        public bool Chevron_Mailbox_Active_Visible { get { return _chevron_Mailbox_Active_Visible; } set { Set(ref _chevron_Mailbox_Active_Visible, value); } }

        private bool _chevron_Outlook_Active_Visible;
        public bool Chevron_Outlook_Active_Visible { get { return _chevron_Outlook_Active_Visible; } set { Set(ref _chevron_Outlook_Active_Visible, value); } }

        private bool _chevron_Profile_Active_Visible;
        public bool Chevron_Profile_Active_Visible { get { return _chevron_Profile_Active_Visible; } set { Set(ref _chevron_Profile_Active_Visible, value); } }

        /// <summary>
        /// Item icon flags follow the pattern section, item, state. A caller that moves an item
        /// from Active to Tick must set Active to false itself, because setting Tick does not clear
        /// the other flags.
        /// </summary>
        private bool _image_Mailbox_Item1_Active_Visible;
        public bool Image_Mailbox_Item1_Active_Visible { get { return _image_Mailbox_Item1_Active_Visible; } set { Set(ref _image_Mailbox_Item1_Active_Visible, value); } }

        private bool _image_Mailbox_Item1_Alert_Visible;
        public bool Image_Mailbox_Item1_Alert_Visible { get { return _image_Mailbox_Item1_Alert_Visible; } set { Set(ref _image_Mailbox_Item1_Alert_Visible, value); } }

        private bool _image_Mailbox_Item1_Tick_Visible;
        public bool Image_Mailbox_Item1_Tick_Visible { get { return _image_Mailbox_Item1_Tick_Visible; } set { Set(ref _image_Mailbox_Item1_Tick_Visible, value); } }

        private bool _image_Mailbox_Item2_Active_Visible;
        public bool Image_Mailbox_Item2_Active_Visible { get { return _image_Mailbox_Item2_Active_Visible; } set { Set(ref _image_Mailbox_Item2_Active_Visible, value); } }

        private bool _image_Mailbox_Item2_Alert_Visible;
        public bool Image_Mailbox_Item2_Alert_Visible { get { return _image_Mailbox_Item2_Alert_Visible; } set { Set(ref _image_Mailbox_Item2_Alert_Visible, value); } }

        private bool _image_Mailbox_Item2_Tick_Visible;
        public bool Image_Mailbox_Item2_Tick_Visible { get { return _image_Mailbox_Item2_Tick_Visible; } set { Set(ref _image_Mailbox_Item2_Tick_Visible, value); } }

        private bool _image_Outlook_Item1_Active_Visible;
        public bool Image_Outlook_Item1_Active_Visible { get { return _image_Outlook_Item1_Active_Visible; } set { Set(ref _image_Outlook_Item1_Active_Visible, value); } }

        private bool _image_Outlook_Item1_Alert_Visible;
        public bool Image_Outlook_Item1_Alert_Visible { get { return _image_Outlook_Item1_Alert_Visible; } set { Set(ref _image_Outlook_Item1_Alert_Visible, value); } }

        /// <summary>
        /// The Question state exists only for Outlook items 1 and 2 and Profile items 1 and 2. The
        /// Mailbox items and Profile item 3 have no Question flag.
        /// </summary>
        private bool _image_Outlook_Item1_Question_Visible;
        public bool Image_Outlook_Item1_Question_Visible { get { return _image_Outlook_Item1_Question_Visible; } set { Set(ref _image_Outlook_Item1_Question_Visible, value); } }

        private bool _image_Outlook_Item1_Tick_Visible;
        public bool Image_Outlook_Item1_Tick_Visible { get { return _image_Outlook_Item1_Tick_Visible; } set { Set(ref _image_Outlook_Item1_Tick_Visible, value); } }

        private bool _image_Outlook_Item2_Active_Visible;
        public bool Image_Outlook_Item2_Active_Visible { get { return _image_Outlook_Item2_Active_Visible; } set { Set(ref _image_Outlook_Item2_Active_Visible, value); } }

        private bool _image_Outlook_Item2_Alert_Visible;
        public bool Image_Outlook_Item2_Alert_Visible { get { return _image_Outlook_Item2_Alert_Visible; } set { Set(ref _image_Outlook_Item2_Alert_Visible, value); } }

        private bool _image_Outlook_Item2_Question_Visible;
        public bool Image_Outlook_Item2_Question_Visible { get { return _image_Outlook_Item2_Question_Visible; } set { Set(ref _image_Outlook_Item2_Question_Visible, value); } }

        private bool _image_Outlook_Item2_Tick_Visible;
        public bool Image_Outlook_Item2_Tick_Visible { get { return _image_Outlook_Item2_Tick_Visible; } set { Set(ref _image_Outlook_Item2_Tick_Visible, value); } }

        private bool _image_Profile_Item1_Active_Visible;
        public bool Image_Profile_Item1_Active_Visible { get { return _image_Profile_Item1_Active_Visible; } set { Set(ref _image_Profile_Item1_Active_Visible, value); } }

        private bool _image_Profile_Item1_Alert_Visible;
        public bool Image_Profile_Item1_Alert_Visible { get { return _image_Profile_Item1_Alert_Visible; } set { Set(ref _image_Profile_Item1_Alert_Visible, value); } }

        private bool _image_Profile_Item1_Question_Visible;
        public bool Image_Profile_Item1_Question_Visible { get { return _image_Profile_Item1_Question_Visible; } set { Set(ref _image_Profile_Item1_Question_Visible, value); } }

        private bool _image_Profile_Item1_Tick_Visible;
        public bool Image_Profile_Item1_Tick_Visible { get { return _image_Profile_Item1_Tick_Visible; } set { Set(ref _image_Profile_Item1_Tick_Visible, value); } }

        private bool _image_Profile_Item2_Active_Visible;
        public bool Image_Profile_Item2_Active_Visible { get { return _image_Profile_Item2_Active_Visible; } set { Set(ref _image_Profile_Item2_Active_Visible, value); } }

        private bool _image_Profile_Item2_Alert_Visible;
        public bool Image_Profile_Item2_Alert_Visible { get { return _image_Profile_Item2_Alert_Visible; } set { Set(ref _image_Profile_Item2_Alert_Visible, value); } }

        private bool _image_Profile_Item2_Question_Visible;
        public bool Image_Profile_Item2_Question_Visible { get { return _image_Profile_Item2_Question_Visible; } set { Set(ref _image_Profile_Item2_Question_Visible, value); } }

        private bool _image_Profile_Item2_Tick_Visible;
        public bool Image_Profile_Item2_Tick_Visible { get { return _image_Profile_Item2_Tick_Visible; } set { Set(ref _image_Profile_Item2_Tick_Visible, value); } }

        /// <summary>
        /// Profile item 3 has Active, Alert and Tick flags but no Question flag.
        /// </summary>
        private bool _image_Profile_Item3_Active_Visible;
        public bool Image_Profile_Item3_Active_Visible { get { return _image_Profile_Item3_Active_Visible; } set { Set(ref _image_Profile_Item3_Active_Visible, value); } }

        private bool _image_Profile_Item3_Alert_Visible;
        public bool Image_Profile_Item3_Alert_Visible { get { return _image_Profile_Item3_Alert_Visible; } set { Set(ref _image_Profile_Item3_Alert_Visible, value); } }

        private bool _image_Profile_Item3_Tick_Visible;
        public bool Image_Profile_Item3_Tick_Visible { get { return _image_Profile_Item3_Tick_Visible; } set { Set(ref _image_Profile_Item3_Tick_Visible, value); } }

        /// <summary>
        /// Row visibility for each step item. It is separate from the item's icon flags and from
        /// its text.
        /// </summary>
        private bool _mailbox_Item1_Visible;
        public bool Mailbox_Item1_Visible { get { return _mailbox_Item1_Visible; } set { Set(ref _mailbox_Item1_Visible, value); } }

        private bool _mailbox_Item2_Visible;
        public bool Mailbox_Item2_Visible { get { return _mailbox_Item2_Visible; } set { Set(ref _mailbox_Item2_Visible, value); } }

        /// <summary>
        /// Button visibility flags. All four are hidden by InitializeStepPanel.
        /// </summary>
        private bool _noOutlookExitButton_Visible;
        public bool NoOutlookExitButton_Visible { get { return _noOutlookExitButton_Visible; } set { Set(ref _noOutlookExitButton_Visible, value); } }

        private bool _outlookInstalledButton_Visible;
        public bool OutlookInstalledButton_Visible { get { return _outlookInstalledButton_Visible; } set { Set(ref _outlookInstalledButton_Visible, value); } }

        private bool _outlook_Item1_Visible;
        public bool Outlook_Item1_Visible { get { return _outlook_Item1_Visible; } set { Set(ref _outlook_Item1_Visible, value); } }

        /// <summary>
        /// The Item1ab, Item2ab and Item3ab flags are separate from Outlook_Item1_Visible and
        /// Outlook_Item2_Visible. Showing or hiding one does not change the other, and there is no
        /// Outlook_Item3_Visible counterpart.
        /// </summary>
        private bool _outlook_Item1ab_Visible;
        public bool Outlook_Item1ab_Visible { get { return _outlook_Item1ab_Visible; } set { Set(ref _outlook_Item1ab_Visible, value); } }

        /// <summary>
        /// The Item2Temp flags, here and for Profile, are independent of the matching Item2 flags
        /// and are reset alongside them.
        /// </summary>
        private bool _outlook_Item2Temp_Visible;
        public bool Outlook_Item2Temp_Visible { get { return _outlook_Item2Temp_Visible; } set { Set(ref _outlook_Item2Temp_Visible, value); } }

        private bool _outlook_Item2_Visible;
        public bool Outlook_Item2_Visible { get { return _outlook_Item2_Visible; } set { Set(ref _outlook_Item2_Visible, value); } }

        private bool _outlook_Item2ab_Visible;
        public bool Outlook_Item2ab_Visible { get { return _outlook_Item2ab_Visible; } set { Set(ref _outlook_Item2ab_Visible, value); } }

        private bool _outlook_Item3ab_Visible;
        public bool Outlook_Item3ab_Visible { get { return _outlook_Item3ab_Visible; } set { Set(ref _outlook_Item3ab_Visible, value); } }

        /// <summary>
        /// This spinner flag is not touched by InitializeStepPanel, so it keeps its value across
        /// step-panel resets.
        /// </summary>
        private bool _passwordLoadingImage_Visible;
        public bool PasswordLoadingImage_Visible { get { return _passwordLoadingImage_Visible; } set { Set(ref _passwordLoadingImage_Visible, value); } }

        private bool _profile_Item1_Visible;
        public bool Profile_Item1_Visible { get { return _profile_Item1_Visible; } set { Set(ref _profile_Item1_Visible, value); } }

        private bool _profile_Item2Temp_Visible;
        public bool Profile_Item2Temp_Visible { get { return _profile_Item2Temp_Visible; } set { Set(ref _profile_Item2Temp_Visible, value); } }

        private bool _profile_Item2_Visible;
        public bool Profile_Item2_Visible { get { return _profile_Item2_Visible; } set { Set(ref _profile_Item2_Visible, value); } }

        private bool _profile_Item3_Visible;
        public bool Profile_Item3_Visible { get { return _profile_Item3_Visible; } set { Set(ref _profile_Item3_Visible, value); } }

        private bool _retryProfileButton_Visible;
        public bool RetryProfileButton_Visible { get { return _retryProfileButton_Visible; } set { Set(ref _retryProfileButton_Visible, value); } }

        private bool _runDesktopSetupButton_Visible;
        public bool RunDesktopSetupButton_Visible { get { return _runDesktopSetupButton_Visible; } set { Set(ref _runDesktopSetupButton_Visible, value); } }

        /// <summary>
        /// This is the only field with an initializer; it starts as true, while every other flag
        /// starts as false. InitializeStepPanel does not reset it.
        /// </summary>
        private bool _settingsDialogMenuItem_Enabled = true;
        public bool SettingsDialogMenuItem_Enabled { get { return _settingsDialogMenuItem_Enabled; } set { Set(ref _settingsDialogMenuItem_Enabled, value); } }

        /// <summary>
        /// Steps spinner, hidden again by InitializeStepPanel.
        /// </summary>
        private bool _stepsLoadingImage_Visible;
        public bool StepsLoadingImage_Visible { get { return _stepsLoadingImage_Visible; } set { Set(ref _stepsLoadingImage_Visible, value); } }

        /// <summary>
        /// The panel flags start with a lowercase letter, unlike the other properties, and a
        /// binding must use that exact casing. Nothing here keeps just one panel visible at a time,
        /// and InitializeStepPanel resets none of them.
        /// </summary>
        private bool _stackPanelFinalErrorVisible;
        public bool stackPanelFinalErrorVisible { get { return _stackPanelFinalErrorVisible; } set { Set(ref _stackPanelFinalErrorVisible, value); } }

        private bool _stackPanelFinalVisible;
        public bool stackPanelFinalVisible { get { return _stackPanelFinalVisible; } set { Set(ref _stackPanelFinalVisible, value); } }

        private bool _stackPanelMigrationProgressVisible;
        public bool stackPanelMigrationProgressVisible { get { return _stackPanelMigrationProgressVisible; } set { Set(ref _stackPanelMigrationProgressVisible, value); } }

        private bool _stackPanelOWAPanelVisible;
        public bool stackPanelOWAPanelVisible { get { return _stackPanelOWAPanelVisible; } set { Set(ref _stackPanelOWAPanelVisible, value); } }

        private bool _stackPanelPasswordVisible;
        public bool stackPanelPasswordVisible { get { return _stackPanelPasswordVisible; } set { Set(ref _stackPanelPasswordVisible, value); } }

        private bool _stackPanelSelectSourceVisible;
        public bool stackPanelSelectSourceVisible { get { return _stackPanelSelectSourceVisible; } set { Set(ref _stackPanelSelectSourceVisible, value); } }

        private bool _stackPanelStepsVisible;
        public bool stackPanelStepsVisible { get { return _stackPanelStepsVisible; } set { Set(ref _stackPanelStepsVisible, value); } }

        /// <summary>
        /// The final-error title and text are not cleared by InitializeStepPanel, so they keep
        /// their last value until they are assigned again.
        /// </summary>
        private string _text_FinalError_Title_Value;
        public string Text_FinalError_Title_Value { get { return _text_FinalError_Title_Value; } set { Set(ref _text_FinalError_Title_Value, value); } }

        private string _text_FinalError_Value;
        public string Text_FinalError_Value { get { return _text_FinalError_Value; } set { Set(ref _text_FinalError_Value, value); } }

        /// <summary>
        /// Step texts: Mailbox items 1 and 2; Outlook items 1, 2 and 3 with their a, b and c parts
        /// and a link text; and Profile items 1 to 3. Every one of them is set back to null by
        /// InitializeStepPanel.
        /// </summary>
        private string _text_Mailbox_Item1_Value;
        public string Text_Mailbox_Item1_Value { get { return _text_Mailbox_Item1_Value; } set { Set(ref _text_Mailbox_Item1_Value, value); } }

        private string _text_Mailbox_Item2_Value;
        public string Text_Mailbox_Item2_Value { get { return _text_Mailbox_Item2_Value; } set { Set(ref _text_Mailbox_Item2_Value, value); } }

        private string _text_Outlook_Item1_Value;
        public string Text_Outlook_Item1_Value { get { return _text_Outlook_Item1_Value; } set { Set(ref _text_Outlook_Item1_Value, value); } }

        private string _text_Outlook_Item1a_Value;
        public string Text_Outlook_Item1a_Value { get { return _text_Outlook_Item1a_Value; } set { Set(ref _text_Outlook_Item1a_Value, value); } }

        private string _text_Outlook_Item1b_Value;
        public string Text_Outlook_Item1b_Value { get { return _text_Outlook_Item1b_Value; } set { Set(ref _text_Outlook_Item1b_Value, value); } }

        private string _text_Outlook_Item2_Value;
        public string Text_Outlook_Item2_Value { get { return _text_Outlook_Item2_Value; } set { Set(ref _text_Outlook_Item2_Value, value); } }

        private string _text_Outlook_Item2a_Value;
        public string Text_Outlook_Item2a_Value { get { return _text_Outlook_Item2a_Value; } set { Set(ref _text_Outlook_Item2a_Value, value); } }

        private string _text_Outlook_Item2b_Value;
        public string Text_Outlook_Item2b_Value { get { return _text_Outlook_Item2b_Value; } set { Set(ref _text_Outlook_Item2b_Value, value); } }

        /// <summary>
        /// Text_Outlook_Item3Link_Value is a separate string from the Item3a, Item3b and Item3c
        /// texts and is cleared along with them.
        /// </summary>
        private string _text_Outlook_Item3Link_Value;
        public string Text_Outlook_Item3Link_Value { get { return _text_Outlook_Item3Link_Value; } set { Set(ref _text_Outlook_Item3Link_Value, value); } }

        private string _text_Outlook_Item3a_Value;
        public string Text_Outlook_Item3a_Value { get { return _text_Outlook_Item3a_Value; } set { Set(ref _text_Outlook_Item3a_Value, value); } }

        private string _text_Outlook_Item3b_Value;
        public string Text_Outlook_Item3b_Value { get { return _text_Outlook_Item3b_Value; } set { Set(ref _text_Outlook_Item3b_Value, value); } }

        private string _text_Outlook_Item3c_Value;
        public string Text_Outlook_Item3c_Value { get { return _text_Outlook_Item3c_Value; } set { Set(ref _text_Outlook_Item3c_Value, value); } }

        private string _text_Profile_Item1_Value;
        public string Text_Profile_Item1_Value { get { return _text_Profile_Item1_Value; } set { Set(ref _text_Profile_Item1_Value, value); } }

        private string _text_Profile_Item2_Value;
        public string Text_Profile_Item2_Value { get { return _text_Profile_Item2_Value; } set { Set(ref _text_Profile_Item2_Value, value); } }

        private string _text_Profile_Item3_Value;
        public string Text_Profile_Item3_Value { get { return _text_Profile_Item3_Value; } set { Set(ref _text_Profile_Item3_Value, value); } }
    }
}

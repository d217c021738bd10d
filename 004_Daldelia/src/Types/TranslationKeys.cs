/*
 * Keys for looking up translated texts. Because each value is the same as its name, looking a key
 * up through this class and looking it up by a string literal reach the same entry.
 */
namespace Daldelia.Types.Translation
{
    /// <summary>
    /// Keys of the translated texts; each equals its name.
    /// </summary>
    public static class TranslationKeys
    {
        /// <summary>
        /// These are const, so the string values are compiled into every caller. Renaming a
        /// constant without changing its value keeps the looked-up key the same.
        /// </summary>
        public const string Dialog_InitialWizard_SubtitleLanguages_Title = "Dialog_InitialWizard_SubtitleLanguages_Title";
        public const string Dialog_InitialWizard_ExplorerIntegration_Title = "Dialog_InitialWizard_ExplorerIntegration_Title";
        public const string Dialog_InitialWizard_SelectTheme_Title = "Dialog_InitialWizard_SelectTheme_Title";
        public const string Dialog_InitialWizard_Welcome_Title = "Dialog_InitialWizard_Welcome_Title";
        public const string Dialog_InitialWizard_Button_Skip = "Dialog_InitialWizard_Button_Skip";
        public const string Dialog_InitialWizard_Button_Back = "Dialog_InitialWizard_Button_Back";
        public const string Dialog_InitialWizard_Button_Finish = "Dialog_InitialWizard_Button_Finish";
        public const string Dialog_InitialWizard_Button_Next = "Dialog_InitialWizard_Button_Next";
        public const string Dialog_InitialWizard_Field_CurrentStep = "Dialog_InitialWizard_Field_CurrentStep";
        /// <summary>
        /// The Dialog_TrialExpired_ keys cover the title, the message and one key for each of the
        /// dialog's two buttons.
        /// </summary>
        public const string Dialog_TrialExpired_Title = "Dialog_TrialExpired_Title";
        public const string Dialog_TrialExpired_Button_UpgradeToPremium = "Dialog_TrialExpired_Button_UpgradeToPremium";
        public const string Dialog_TrialExpired_Button_UseFreeVersion = "Dialog_TrialExpired_Button_UseFreeVersion";
        public const string Dialog_TrialExpired_Message = "Dialog_TrialExpired_Message";
        /// <summary>
        /// Main uses this one key for both the sign-out button's content (lower-cased) and its
        /// tooltip.
        /// </summary>
        public const string MainWindow_TitleBar_Tooltip_SignOut = "MainWindow_TitleBar_Tooltip_SignOut";
    }
}

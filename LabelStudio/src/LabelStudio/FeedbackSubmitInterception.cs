namespace LabelStudio;

/// <summary>
/// Lets a self-check steer the feedback dialog's record step (DesktopFeedback.Save) while
/// SuppressForTests holds it: FailBeforeWrite makes the save fail before anything is written, and
/// IgnoreBuild marks the saved record as a test record rather than a wish for the next build.
/// </summary>
public sealed class FeedbackSubmitInterception
{
    public bool FailBeforeWrite { get; set; }
    public bool IgnoreBuild { get; set; }
    public static FeedbackSubmitInterception? SuppressForTests { get; set; }
}

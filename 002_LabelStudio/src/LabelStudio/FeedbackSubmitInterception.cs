namespace LabelStudio;

public sealed class FeedbackSubmitInterception
{
    public bool FailBeforeWrite { get; set; }
    public bool IgnoreBuild { get; set; }
    public static FeedbackSubmitInterception? SuppressForTests { get; set; }
}

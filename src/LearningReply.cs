/*
 * The reply an ILearningClient yields for a request: whether it was accepted, and why not.
 */
namespace Dadeum;

sealed class LearningReply
{
    public bool Accepted { get; set; }
    public string Error { get; set; }
}

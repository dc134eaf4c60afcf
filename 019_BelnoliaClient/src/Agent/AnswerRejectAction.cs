/*
 * Names a dialog's outcome: no choice yet, answer, or reject.
 */
namespace Belnolia.Client.Agent
{
    public enum AnswerRejectAction
    {
        None,
        Answer,
        Reject
    }
}

/*
 * Sends a request object asynchronously and yields a LearningReply.
 */
namespace Dadeum;

using System.Threading.Tasks;

interface ILearningClient
{
    Task<LearningReply> SendAsync(object request);
}

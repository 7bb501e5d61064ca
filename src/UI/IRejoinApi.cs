/*
 * Sends a rejoin accept or decline and returns the assigned result asynchronously.
 */
using System.Threading.Tasks;

namespace chronicle.UI
{
    public interface IRejoinApi
    {
        Task<ApiResult<Assigned>> Rejoin(bool _accept);
    }
}

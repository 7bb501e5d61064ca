using System;
using System.Threading.Tasks;

namespace chronicle.UI
{
    public sealed class ApiRejoinApi : IRejoinApi
    {
        // The platform's answer is kept whole — whether the seat is gone is said in
        // the code, and the code is the only thing the prompt reads.
        public async Task<ApiResult<Assigned>> Rejoin(bool _accept) => await API.Rejoin(_accept);
    }
}

/*
 * Implements the looks service by forwarding each slot save or delete directly to the matching API
 * call and returning its awaitable result unchanged.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace chronicle
{
    public class ApiLooksService : ILooksService
    {
        public Awaitable<ApiResult<RaceLooksData>> SaveSlot(CustomizableRace _race, int _slot, JObject _look)
        {
            return API.SaveSlot(_race, _slot, _look);
        }

        public Awaitable<ApiResult<RaceLooksData>> DeleteSlot(CustomizableRace _race, int _slot)
        {
            return API.DeleteSlot(_race, _slot);
        }
    }
}

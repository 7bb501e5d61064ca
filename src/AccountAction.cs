using Fusion;
using UnityEngine;

namespace chronicle {
    /// <summary>
    /// No explicit values, so Login is 0 and also the default.
    /// </summary>
    public enum AccountAction
    {
        Login,
        Create,
        Forgot,
        ChangePassword,
    }
}

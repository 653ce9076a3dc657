using Microsoft.AspNetCore.Mvc.ModelBinding;
using System.Linq;

namespace ReplicatorCommon.ControllerModels
{
    public static class ControllerModelsHelper
    {
        /// <summary>
        /// Tries to get replicator name from media model state dictionary
        /// </summary>
        /// <param name="bindingContext"></param>
        /// <returns></returns>
        public static string GetReplicatorNameFromModelMediaModelState(ModelBindingContext bindingContext)
        {
            // Returns an empty string, never null, when no key has the prefix.
            var result = string.Empty;
            var replicatorName = bindingContext.ModelState.FindKeysWithPrefix("replicatorName");

            if (replicatorName.Any())
            {
                // Takes the value from the first key with the prefix. When several keys match, the
                // others are ignored.
                result = replicatorName.FirstOrDefault().Value.AttemptedValue;
            }

            return result;
        }
    }
}

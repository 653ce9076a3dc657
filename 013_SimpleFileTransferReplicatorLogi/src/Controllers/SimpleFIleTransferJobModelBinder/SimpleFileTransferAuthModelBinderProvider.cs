/*
 * Chooses the binder for a parameter: only a complex parameter whose declared type is exactly
 * AuthModelBase gets a SimpleFileTransferModelBinder. Returning null for anything else lets MVC
 * try the next provider in its list.
 */
using System;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Common.Models;

namespace SimpleFileTransferReplicatorLogic.Controllers.SimpleFIleTransferJobModelBinder
{
    public class SimpleFileTransferAuthModelBinderProvider : IModelBinderProvider
    {
        public IModelBinder GetBinder(ModelBinderProviderContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            if ((context.Metadata.IsComplexType) && (context.Metadata.ModelType == typeof(AuthModelBase)))
            {
                return new SimpleFileTransferModelBinder();
            }

            return null;
        }
    }
}

/*
 * Registers SimpleFileTransferAuthModelBinderProvider with MVC as an extension on MvcOptions and
 * returns the same options for chaining. Inserting at index 0 makes MVC ask this provider before
 * the existing ones, and null options throw.
 */
using System;
using Microsoft.AspNetCore.Mvc;

namespace SimpleFileTransferReplicatorLogic.Controllers.SimpleFIleTransferJobModelBinder
{
    public static class SimpleFileTransferAuthModelBinderExtension
    {
        public static MvcOptions AddSimpleFileTransferAuthModelBinder(this MvcOptions options)
        {
            if (options == null)
            {
                throw new ArgumentNullException(nameof(options));
            }
            options.ModelBinderProviders.Insert(0, new SimpleFileTransferAuthModelBinderProvider());

            return options;
        }
    }
}

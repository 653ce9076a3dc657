/*
 * Declares three empty marker attributes with no members, usable only as tags on code elements.
 */
using System;

namespace ReplicatorCommon.Attributes
{
    public class AWSControllerAttribute : Attribute
    {
    }

    public class SimpleFileTransferControllerAttribute : Attribute
    {
    }

    public class CloudReplicatorControllerAttribute : Attribute
    {
    }
}

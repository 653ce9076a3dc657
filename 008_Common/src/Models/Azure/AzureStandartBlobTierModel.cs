/*
 * Pairs an Azure standard blob tier name with its integer id.
 */
using System;

namespace Common.Models.Azure
{
    public class AzureStandartBlobTierModel
    { 
        public String StandartBlobTierName { get; set; }
        public int StandartBlobTierId { get; set; }
    }
}

/*
 * Records uploaded blocks as a map from block id to part number, creating the dictionary in the
 * constructor and again in AddUploadedPart if it is null.
 */
using System.Collections.Generic;
using Common.Models;

namespace CloudInteractionManager.AzureInteraction
{
	public class UploadedPartsInfo : UploadAdditionalParameters
	{
		public UploadedPartsInfo()
		{
			if (UploadedParts == null)
			{
				UploadedParts = new Dictionary<string, long>();
			}
		}
		public Dictionary<string, long> UploadedParts { get; private set; }

		/// <summary>
		/// Dictionary.Add throws ArgumentException on a duplicate block id, so each block id can be
		/// recorded only once.
		/// </summary>
		public void AddUploadedPart(string blockId, long partNumber)
		{
			if (UploadedParts == null)
			{
				UploadedParts = new Dictionary<string, long>();
			}
			UploadedParts.Add(blockId, partNumber);
		}
	}
}

/*
 * Exposes three HTTP endpoints under api/v2/{replicatorName}/configuration that write, retitle and
 * read a disk mark file in the folder named by the request body. Each action first resolves the
 * replicator by its route name and requires it to be exactly a SimpleFileTransferReplicator. It
 * then hands the folder path to DiskMarkOperationsHelper and returns the result with 200. Any
 * exception, including a failed replicator check, is turned by ModelConverter into an error model
 * returned with 400.
 */
using System;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using ReplicatorCommon;
using ReplicatorCommon.Attributes;
using ReplicatorCommon.Interfaces;
using Common.Interfaces;
using Common.Models.SimpleFileTransfer;
using SimpleFileTransferReplicatorLogic.Controllers;
using CloudInteractionManager.SimpleFileTransfer;
using Common.Helpers;

namespace SimpleFileTransferReplicatorLogic.Controllers
{
    [CloudReplicatorControllerAttribute]
    public class DiskMarkController : Controller
    {
        /// <summary>
        /// Leaves Configuration, CloudReplicationResolver, Logger and ModelConverter null, and
        /// every action needs the resolver and the converter to be set before it runs.
        /// </summary>
        public DiskMarkController() { }
        public DiskMarkController(IConfiguration configuration, ICloudReplicatorResolver resolver, ILog logger)
        {
            Configuration = configuration;
            CloudReplicationResolver = resolver;
            Logger = logger;
            ModelConverter = new SimpleFileTransferConverters();
        }

        public IConfiguration Configuration { get; set; }

        public ICloudReplicatorResolver CloudReplicationResolver { get; set; }

        public ILog Logger { get; set; }

        public SimpleFileTransferConverters ModelConverter { get; set; }

        [Route("api/v2/{replicatorName}/configuration/diskmark")]
        [HttpPost]
        public IActionResult WriteDiskMark(string replicatorName, [FromBody]SimpleFileTransferAuthModel credentials)
        {
            try
            {
                // A null body or a null resolver result throws inside the try, so either one ends
                // as a 400 response rather than an unhandled error.
                var cloudReplicator = CloudReplicationResolver.GetServiceByName<ICloudReplicator>(replicatorName);
                this.CheckReplicatorAndThrowErrorIfNotExist<SimpleFileTransferReplicator>(cloudReplicator);

                //Generate a new serial number for the disk mark.
                credentials.DiskMarkGuid = DiskMarkOperationsHelper.GenerateDiskSerialNumber();

                // CreateDiskMark receives the serial that was just stored on credentials, so that
                // value is the one it writes.
                var result = DiskMarkOperationsHelper.CreateDiskMark(credentials.FilePath, credentials.DiskMarkTxt, credentials.DiskMarkGuid);
                return Ok(result);
            }
            catch (System.Exception ex)
            {
                // Failures from writing and retitling are converted with 520, while ReadDiskMark
                // uses 521.
                var result = ModelConverter.Convert(ex, 520);
                return BadRequest(result);
            }
        }

        [Route("api/v2/{replicatorName}/configuration/diskmarktext")]
        [HttpPost]
        public IActionResult ChangeDiskMarkText(string replicatorName, [FromBody]SimpleFileTransferAuthModel credentials)
        {
            try
            {
                var cloudReplicator = CloudReplicationResolver.GetServiceByName<ICloudReplicator>(replicatorName);
                this.CheckReplicatorAndThrowErrorIfNotExist<SimpleFileTransferReplicator>(cloudReplicator);

                // Only the text changes here, and no new serial is generated, unlike in
                // WriteDiskMark.
                var result = DiskMarkOperationsHelper.ChangeDiskMarkText(credentials.FilePath, credentials.DiskMarkTxt);
                return Ok(result);
            }
            catch (System.Exception ex)
            {
                var result = ModelConverter.Convert(ex, 520);
                return BadRequest(result);
            }
        }


        [Route("api/v2/{replicatorName}/configuration/diskmark")]
        [HttpGet]
        public IActionResult ReadDiskMark(string replicatorName, [FromBody]SimpleFileTransferAuthModel credentials)
        {
            try
            {
                var cloudReplicator = CloudReplicationResolver.GetServiceByName<ICloudReplicator>(replicatorName);
                this.CheckReplicatorAndThrowErrorIfNotExist<SimpleFileTransferReplicator>(cloudReplicator);

                //When disk mark is not accessible - this throw exception. 
                var filePath = FileHelper.Combine(credentials.FilePath, "DiskMarkIdentifier.json");
                // The write and retitle actions pass the folder itself, but reading targets
                // DiskMarkIdentifier.json inside that folder, joined by FileHelper.
                var result = DiskMarkOperationsHelper.ReadDiskMark(filePath);
                return Ok(result);
            }
            catch (System.Exception ex)
            {
                var result = ModelConverter.Convert(ex, 521);
                return BadRequest(result);
            }
        }

        /// <summary>
        /// Compares the exact runtime type with T, so a subclass of T is also rejected. The thrown
        /// message names T as the only accepted replicator.
        /// </summary>
        void CheckReplicatorAndThrowErrorIfNotExist<T>(ICloudReplicator replicator)
        {
            if (replicator.GetType() != typeof(T))
            {
                throw new Exception($"Incorrect cloud replicator.Available replicator: {typeof(T).Name}");
            }
        }
    }
}

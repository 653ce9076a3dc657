/*
 * Static helpers for controllers. They check a replicator's exact type, deserialize a JSON request
 * body, and cast download jobs before turning them into download models through ModelConverters.
 */
using Common.Models;
using DataAccessLayer.Entities;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using ReplicatorCommon.ControllerModels.Converters;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ReplicatorCommon.Helpers
{
    public class ControllerHelper
    {
        /// <summary>
        /// Check if replicator is correct (if has exact type)
        /// </summary>
        /// <typeparam name="T">Expected replicator type</typeparam>
        /// <param name="replicator">Incoming replicator</param>
        public static void CheckReplicatorAndThrowErrorIfNotExist<T>(ICloudReplicator replicator)
        {
            // Compares exact runtime types, so a subclass of T is rejected too.
            if (replicator.GetType() != typeof(T))
            {
                throw new Exception($"Incorrect cloud replicator.Available replicator: {typeof(T).Name}");
            }
        }

        /// <summary>
        /// Method for getting object of specified type from request body
        /// </summary>
        /// <typeparam name="T">Type of obtained object</typeparam>
        /// <param name="body">Body of HTTP request</param>
        /// <returns>Finded object of type T</returns>
        public static T GetObjectFromRequestBody<T>(Stream body)
        {
            T result = default(T);
            JsonSerializer serializer = JsonSerializer.Create();

            // Reads the body as ASCII. CloseInput = false only keeps the JsonReader from closing
            // the reader; disposing the StreamReader still closes body.
            using (StreamReader streamReader = new StreamReader(body, Encoding.ASCII))
            using (JsonReader jsonReader = new JsonTextReader(streamReader) { CloseInput = false })
            {
                result = (T)serializer.Deserialize(jsonReader, typeof(T));
            }

            return result;
        }

        public static T GetDownloadJobDependsOnReplicatorType<T>(ICloudReplicator replicator, int id)
             where T : DownloadJob
        {
            // A direct cast, so a job of another DownloadJob type throws InvalidCastException.
            return (T)replicator.ReplicationManager.GetDownloadJob(id);
        }

        public static TResult GetDownloadModelsGeneric<TResult, T>(Controller controller, List<DownloadJob> downloads, ModelConverters converters)
             where TResult : List<DownloadModel>
             where T : DownloadJob
        {
            // Each job is cast to T before conversion. The hop through object lets the list be
            // cast to the type parameter TResult, which succeeds at run time only if the built
            // list is a TResult.
            return (TResult)(object)downloads.Select(d => converters.Convert(controller, (T)d)).ToList();
        }

        public static TResult GetDownloadModelGeneric<TResult, T>(Controller controller, DownloadJob download, ModelConverters converters)
             where TResult : DownloadModel
             where T : DownloadJob
        {
            // A null converters gives a null result instead of throwing.
            return (TResult)(converters?.Convert(controller, (T)download));
        }
    }
}

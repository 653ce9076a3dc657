/*
 * Checks a file transfer destination and either reports a result code or throws. A destination
 * passes the full check only when its path is set, exists, passes the disk-root check, can be
 * written to, and holds a "DiskMarkIdentifier.json" marker whose GUID equals the one in the
 * credentials. The reporting methods cover subsets of these checks. Most checks run inside a
 * started task, so their exceptions fault the returned task instead of escaping the call.
 */
using Common;
using Common.Helpers;
using Common.Models;
using Common.Models.SimpleFileTransfer;
using CloudInteractionManager.SimpleFileTransfer.Exceptions;
using System;
using System.IO;
using System.Threading.Tasks;

namespace CloudInteractionManager.SimpleFileTransfer
{
    public static class SimpleFileTransferValidationHelper
    {
        public static Task<SimpleFileTransferValidationResult> CheckSimpleFileTransferCredentials(SimpleFileTransferAuthModel sftAuthModel, string fileName)
        {
            return Task.Factory.StartNew(() =>
            {
                // Example outcomes: an empty path gives InvalidCredentials, and a missing
                // directory gives PathIsNotDiskRoot. An existing directory without a file named
                // fileName gives DiskMarkDoesNotExist, and only a present file gives Ok.
                return string.IsNullOrEmpty(sftAuthModel.FilePath) ?
                    new SimpleFileTransferValidationResult(CloudReplicatorValidationAndErrorCodes.InvalidCredentials) :
                    FileHelper.DirectoryExists(sftAuthModel.FilePath) ?
                        FileHelper.FileExists(FileHelper.Combine(sftAuthModel.FilePath, fileName)) ?
                            new SimpleFileTransferValidationResult(CloudReplicatorValidationAndErrorCodes.Ok) :
                            new SimpleFileTransferValidationResult(CloudReplicatorValidationAndErrorCodes.SimpleFileTransferDiskMarkDoesNotExist) :
                        new SimpleFileTransferValidationResult(CloudReplicatorValidationAndErrorCodes.SimpleFileTransferPathIsNotDiskRoot);
            });
        }

        public static Task<CredentialsModelValidationResult> ValidateCredentials(SimpleFileTransferAuthModel credentials)
        {
            // Runs synchronously and returns a completed task. Exceptions from the checks are
            // caught and turned into a result code.
            try
            {
                if (DiskMarkOperationsHelper.ValidateDiskPath(credentials.FilePath))
                {
                    string sftDiskMarkPath = FileHelper.Combine(credentials.FilePath, "DiskMarkIdentifier.json");

                    if (!FileHelper.FileExists(sftDiskMarkPath))
                    {
                        // A disk root without a disk mark reports DiskMarkDoesNotExist with no
                        // GUID.
                        return Task.FromResult<CredentialsModelValidationResult>(new SimpleFileTransferValidationResult(CloudReplicatorValidationAndErrorCodes.SimpleFileTransferDiskMarkDoesNotExist, null));
                    }
                    else
                    {
                        SimpleFileTransferDiskMark diskMark = DiskMarkOperationsHelper.ReadDiskMark(sftDiskMarkPath);
                        // The GUID read from the disk mark is returned together with the Ok
                        // result.
                        return Task.FromResult<CredentialsModelValidationResult>(new SimpleFileTransferValidationResult(CloudReplicatorValidationAndErrorCodes.Ok, diskMark.DiskMarkGuid, true));
                    }
                }
                else
                {
                    return Task.FromResult<CredentialsModelValidationResult>(new SimpleFileTransferValidationResult(CloudReplicatorValidationAndErrorCodes.SimpleFileTransferPathIsNotDiskRoot));
                }
            }
            catch (Exception e)
            {
                return Task.FromResult<CredentialsModelValidationResult>(ReturnExceptionValidationResult(e));
            }
        }

        public static SimpleFileTransferDiskMark ReadDiskMarkGuidFromDisk(string path)
        {
            string sftDiskMarkPath = FileHelper.Combine(path, "DiskMarkIdentifier.json");

            if (FileHelper.FileExists(sftDiskMarkPath))
            {
                return DiskMarkOperationsHelper.ReadDiskMark(sftDiskMarkPath);
            }
            else
            {
                // A missing disk mark yields null rather than an exception.
                return null;
            }


        }

        public static Task ValidateCredentialsAndThrow(SimpleFileTransferAuthModel credentials, bool validateDiskMark = true)
        {
            try
            {
                // Checks run in order: missing path, missing directory, failed disk-root check,
                // write probe, then the optional disk mark check. The first failure faults the
                // returned task.
                return Task.Factory.StartNew(() =>
                {
                    if (string.IsNullOrEmpty(credentials.FilePath))
                    {
                        throw new SimpleFileTransferAuthenticationException("FileStoragepath is not specified.");
                    }
                    if (!FileHelper.DirectoryExists(credentials.FilePath))
                    {
                        throw new DirectoryNotFoundException($"Path '{credentials.FilePath}' is not exists");
                    }
                    string diskMarkPath = FileHelper.Combine(credentials.FilePath, "DiskMarkIdentifier.json");


                    if (!DiskMarkOperationsHelper.ValidateDiskPath(credentials.FilePath))
                    {
                        throw new DirectoryNotFoundException($"Path '{credentials.FilePath}' not exist");
                    }


                    //validate write access
                    try
                    {
                        // Write access is proven by creating and deleting a probe file, and only
                        // an access denial is rewrapped with a clearer message.
                        TryCreateEmptyFile(credentials.FilePath);
                    }
                    catch (Exception e)
                    {
                        if (e is UnauthorizedAccessException)
                        {
                            throw new UnauthorizedAccessException($"Access to the path {credentials.FilePath} is denied... Check credentials or disk properties, disk may be ReadOnly");
                        }
                        else
                        {
                            throw;
                        }
                    }

                    if (validateDiskMark)
                    {
                        // Wait blocks this worker until the disk mark check finishes, so its
                        // exceptions arrive wrapped in an AggregateException.
                        ValidateDiskMarkAndThrow(credentials, diskMarkPath).Wait();
                    }

                });
            }
            catch (Exception)
            {
                throw;
            }
        }

        public static Task ValidateDiskMarkAndThrow(SimpleFileTransferAuthModel credentials, string filePath)
        {
            return Task.Factory.StartNew(() =>
            {
                // The disk mark path is rebuilt from the credentials' own path.
                string diskMarkPath = FileHelper.Combine(credentials.FilePath, "DiskMarkIdentifier.json");
                SimpleFileTransferDiskMark diskMark = null;

                try
                {
                    diskMark = DiskMarkOperationsHelper.ReadDiskMark(diskMarkPath);

                    if (diskMark == null)
                    {
                        throw new SimpleFileTransferDiskmarkNotFoundException($"File with disk mark not found by path: {credentials.FilePath}");
                    }
                }
                catch (Exception)
                {
                    // A read failure and a null disk mark both surface as
                    // SimpleFileTransferDiskmarkNotFoundException.
                    throw new SimpleFileTransferDiskmarkNotFoundException($"File with disk mark not found by path: {credentials.FilePath}");
                }

                // A readable disk mark still fails when its GUID differs from the one stored in
                // the credentials.
                if (credentials.DiskMarkGuid != diskMark.DiskMarkGuid)
                {
                    throw new SimpleFileTransferIncorrectDiskmarkException($"Incorrect disk mark Guid. Expected disk mark Guid:'{credentials.DiskMarkGuid}'." +
                        $"Guid in disk mark by path '{credentials.FilePath}': {diskMark.DiskMarkGuid}");
                }
            });
        }


        private static void TryCreateEmptyFile(string path)
        {
            // A fresh GUID names the probe file on every call.
            string tempFilePath = FileHelper.Combine(path, $"{Guid.NewGuid()}.txt");
            FileHelper.CreateEmptyFile(tempFilePath, 0);
            FileHelper.DeleteFile(tempFilePath);
        }

        private static SimpleFileTransferValidationResult ReturnExceptionValidationResult(Exception e)
        {
            // Only the not-disk-root exception and access denial get their own codes; every other
            // failure reports OperationFailed.
            if (e is SimpleFileTransferIsNotDiskRootPathException)
            {
                return new SimpleFileTransferValidationResult(CloudReplicatorValidationAndErrorCodes.SimpleFileTransferPathIsNotDiskRoot);
            }
            else if (e is UnauthorizedAccessException)
            {
                return new SimpleFileTransferValidationResult(CloudReplicatorValidationAndErrorCodes.InvalidCredentials);
            }
            else
            {
                return new SimpleFileTransferValidationResult(CloudReplicatorValidationAndErrorCodes.SimpleFileTransferOperationFailed);
            }
        }
    }
}

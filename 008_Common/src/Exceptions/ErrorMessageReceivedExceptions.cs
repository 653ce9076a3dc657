/*
 * Server error reporting: ReplicationServerException is a plain data class, not derived from
 * System.Exception, carrying a message, an untyped extra-info object and an integer code.
 * ReplicationServerExceptionErrorCodes lists the known values of that code as int constants.
 */
namespace Common.Exceptions
{
    public class ReplicationServerException
    {
        public string ErrorMessage { get; set; }
        public object AdditionalInfo { get; set; }
        /// <summary>
        /// Compare this against the constants below; the default of 0 matches none of them.
        /// </summary>
        public int ErrorCode { get; set; }
    }

    public class ReplicationServerExceptionErrorCodes
    {
        /// <summary>
        /// Codes run consecutively from 1 to 21 with no gaps, so a new code would take 22.
        /// </summary>
        public const int SessionExpired = 1;
        public const int InvalidCredentials = 2;
        public const int ErrorCreationSnapshot = 3;
        public const int ErrorRestoreSnapshot = 4;
        public const int ErrorMessageInitialSeed = 5;
        public const int ErrorMessageReplication = 6;
        public const int ErrorMessageDeleteReplicationItem = 7;
        public const int ErrorMessageDeleteSnapshot = 8;
        public const int ErrorMessageReplicateChunk = 9;
        public const int ErrorMessageSetReplicationItemHash = 10;
        public const int ErrorMessageProlongSession = 11;
        public const int EntityCommandExecException = 12;
        public const int SQLErrorException = 13;
        public const int TotalBlockSlotsLimitException = 14;
        public const int ErrorGetSnapshotByIdException = 15;
        public const int DataAlreadyReplicatedException = 16;
        public const int HashIdDoesNotExist = 17;
        public const int CopyReplicationItemException = 18;
        public const int StartServiceException = 19;
        public const int StopServiceException = 20;
        public const int TooManyItemsSelectedForReplication = 21;
    }
}

/*
 * Runs the cluster resource-agent actions (start, stop, promote, demote, monitor and their
 * pre/post notifications) for one availability group replica on a SQL Server instance, and turns
 * each into an OCF return code. The constructor reads the DorraTor configuration section and
 * builds a health-diagnose timer and an AG lease monitor. Every public action calls ActionInit
 * first, which reloads the instance name, major version and replica role into shared fields; later
 * steps branch on that role. Start, Promote and Monitor end in MonitorInternal, which retunes both
 * timers and then goes to PrimaryMonitor, ResolvingMonitor or the secondary handling. The fields
 * secondaryOfflineCount, roleChangedStart and lastLeaseUpdate keep their values between actions,
 * so retry limits and wait windows only work across calls made on the same instance.
 */
using static DorraTorApi.Models.ReplicaRole;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;
using DorraTorApi.Models;
using DorraTor.Interfaces;
using System;

namespace DorraTor.Models;
public class DorraTorItemService : DorraTorLibrary
{
    /// <summary>
    /// Fallback lease duration. The constructor uses it when neither the item's lease duration nor
    /// the diagnose interval is set, and MonitorInternal uses it as a lower bound when the item has
    /// no lease duration.
    /// </summary>
    public const int DefaultDiagPollIntervalSeconds = 15;
    /// <summary>
    /// Holds a ReplicaRole value as a byte. ActionInit fills it from GetRole, and Promote,
    /// MonitorInternal and ResolvingMonitor then overwrite it locally without querying the server
    /// again.
    /// </summary>
    byte role = 0;
    /// <summary>
    /// Counts how often this replica was taken offline while it was not primary. MonitorInternal
    /// compares it with SecondaryOfflineRetryMax and sets it back to 0 after a monitor whose test
    /// failover succeeds.
    /// </summary>
    uint secondaryOfflineCount = 0;
    /// <summary>
    /// Compared case-insensitively with Item.CurrentMaster. It is set to empty when the lookup
    /// fails, and an empty name never equals a non-blank master.
    /// </summary>
    string serverInstanceName = string.Empty;
    /// <summary>
    /// MaxValue means no lease update has happened on this instance yet; Demote treats that case as
    /// "now" when it sizes its retry window.
    /// </summary>
    DateTime lastLeaseUpdate = DateTime.MaxValue;
    /// <summary>
    /// Start of the RoleChangeWaitMin window that ResolvingMonitor and the secondary retry in
    /// MonitorInternal must wait out before they change the role again.
    /// </summary>
    DateTime roleChangedStart = DateTime.MinValue;
    /// <summary>
    /// The constructor stores its dependencies, loads settings, exits the process if no credentials
    /// path is configured, and then builds the diagnose and lease helpers against the master
    /// database.
    /// </summary>
    public DorraTorItemService(DorraTorItem item,
                                 ISQLQuery sqlQuery,
                                 IConfigurationRoot rootConfigure,
                                 ILogger logger)
    {
        _dorraTorItem = item;
        this.sqlQuery = sqlQuery;
        this.rootConfigure = rootConfigure;
        this.logger = logger;

        // GetSection returns an empty section instead of null when the key is absent. In that case
        // each GetValue below yields its type's default: 0, false or null.
        var section = rootConfigure.GetSection("DorraTor");
        if (section != null)
        {
            Hostname = section.GetValue<string>("Hostname");
            SqlPort = section.GetValue<uint>("SqlPort");
            CredentialsFile = section.GetValue<string>("CredentialsFile");
            ConnectionTimeout = section.GetValue<int>("ConnectionTimeout");
            DisablePrimaryOnQuorumTimeoutAfter = section.GetValue<int>("DisablePrimaryOnQuorumTimeoutAfter");
            SkipPreCheck = section.GetValue<bool>("SkipPreCheck");
            ServerDiagnoseInterval = section.GetValue<uint>("ServerDiagnoseInterval");
            SecondaryOfflineRetryMax = section.GetValue<uint>("SecondaryOfflineRetryMax");
            RoleChangeWaitMin = section.GetValue<uint>("RoleChangeWaitMin");
            ServerFailureConditionLevel = section.GetValue<uint>("ServerFailureConditionLevel");
        }
        secondaryOfflineCount = 0;
        // Starting the window at construction means the first role change waits RoleChangeWaitMin
        // seconds after the service object is created.
        roleChangedStart = DateTime.UtcNow;

        if (string.IsNullOrWhiteSpace(CredentialsFile))
        {
            logger.LogError("DorraTorItemService:: Empty path to CredentialFile. quit");
            // Environment.Exit ends the whole process with exit code 2, so a blank credentials
            // path stops everything before the diagnose and lease objects exist.
            Environment.Exit(2);
        }
        // Diagnose runs with the configured interval as its first timing value and twice that as
        // its second. The failure level and AG name are assigned right after construction.
        _sqlServerDiagnose = new SqlServerDiagnose(this.sqlQuery, ServerDiagnoseInterval, ServerDiagnoseInterval * 2, ConnectionString("master"), logger);
        _sqlServerDiagnose.ServerFailureConditionLevel = ServerFailureConditionLevel;
        _sqlServerDiagnose.AgName = item.AgName;

        // The item's lease wins first, then the diagnose interval, then the default. For example,
        // lease 0 and interval 20 give 20; lease 0 and interval 0 give 15; lease 30 gives 30.
        int leaseDuration = item.PrimaryWriteLeaseDuration > 0 ? (int)item.PrimaryWriteLeaseDuration : ServerDiagnoseInterval > 0 ? (int)ServerDiagnoseInterval : DefaultDiagPollIntervalSeconds;
        // The second value is a third of the lease, using integer division: a 30 s lease gives 10,
        // and a 15 s lease gives 5.
        _sqlServerAgLease = new SqlServerAgLease(this.sqlQuery,
                                                 leaseDuration,
                                                 leaseDuration / 3,
                                                 item.AgName,
                                                 ConnectionString("master"),
                                                 logger);
    }

    /// <summary>
    /// Refreshes per-call state in this order: instance name, major version, then role. A failed
    /// name lookup only logs a warning and continues with an empty name. A failed version or role
    /// lookup returns false, and every caller then reports failure.
    /// </summary>
    private bool ActionInit(string actionName, DorraTorItem item)
    {
        (bool success, serverInstanceName) = GetServerInstanceName();
        if (!success)
        {
            logger.LogWarning("DorraTorItemService:" + actionName + " GetServerInstanceName is not succeeded.");
            serverInstanceName = string.Empty;
        }

        (success, SqlMajorVersion) = GetProductMajorVersion();
        if (!success)
        {
            logger.LogError("DorraTorItemService:" + actionName + " GetProductMajorVersion is not succeeded.");
            return false;
        }

        logger.LogInformation("DorraTorItemService:actionInit(" + actionName + "): item : " + GetPropertiesAsString(item));
        // Later steps read the current master, lease duration and sequence numbers from the item
        // stored here, so it has to be stored before any action logic runs.
        _dorraTorItem = item;

        (success, role) = GetRole();

        if (!success)
        {
            logger.LogError("DorraTorItemService:" + actionName + " GetRole is not succeeded.");
            return false;
        }

        logger.LogDebug($"DorraTorItemService:{actionName} Role {role} of Ag {item.AgName} on instance {serverInstanceName}");

        return true;
    }

    /// <summary>
    /// Starts the replica. It initialises, starts both timers, moves a RESOLVING replica to
    /// secondary when a master is known, and then checks the local sequence number against the
    /// highest one the caller supplied before returning the monitor result.
    /// </summary>
    public DorraTorReturn Start(DorraTorItem item)
    {
        bool success = ActionInit("Start", item);
        if (!success)
        {
            return new DorraTorReturn { OcfReturnCode = OCF_FAILED };
        }

        // Start the Diag (health diag timer).
        _sqlServerDiagnose.Start();

        // Start the Lease (lease monitor timer).
        _sqlServerAgLease.Start();

        // A primary returns OCF_RUNNING_PROMOTED at once and skips the sequence check. A RESOLVING
        // replica is demoted only when a master is named. Every other role falls through to the
        // sequence checks.
        switch (role)
        {
            case (byte)RolePRIMARY:
                return new DorraTorReturn { OcfReturnCode = OCF_RUNNING_PROMOTED };

            case (byte)RoleRESOLVING:
                // currentMaster is not empty
                if (!string.IsNullOrWhiteSpace(_dorraTorItem.CurrentMaster))
                {
                    // The role field is not updated after this call, so MonitorInternal below
                    // still sees RESOLVING and handles the replica on that path.
                    success = SetRoleToSecondaryAndWait();
                    if (!success)
                    {
                        logger.LogError($"Start({Item.AgName}): SetRoleToSecondaryAndWait return failed");
                        return new DorraTorReturn { OcfReturnCode = OCF_FAILED };
                    }
                }
                break;
        }
        (success, long sequenceNumber) = GetSequenceNumber();
        if (!success)
        {
            logger.LogError($"Start({Item.AgName}): GetSequenceNumber return failed");
            return new DorraTorReturn { OcfReturnCode = OCF_FAILED };
        }
        logger.LogInformation($"Start({Item.AgName}): GetSequenceNumber return {sequenceNumber:x}");

        (success, _, var maxSequenceNumber, _) = ParsedSequenceNumber(item.SequenceNumbers, null, logger);

        if (!success)
        {
            logger.LogError($"Start({Item.AgName}): ParsedSequenceNumber return failed");
            return new DorraTorReturn { OcfReturnCode = OCF_FAILED };
        }

        DorraTorReturn? monitorReturn = MonitorInternal();
        if (monitorReturn != null)
        {
            monitorReturn.SequenceNumber = sequenceNumber;
            // For example, a local value of 0x10 against a reported maximum of 0x12 sets the score
            // to NO_ACTION, so this replica is not favoured for promotion.
            if (sequenceNumber < maxSequenceNumber)
            {
                logger.LogError($"Start({Item.AgName}): sequenceNumber {sequenceNumber:x} < maxValue {maxSequenceNumber:x}. promotionScoreShouldNotBePromoted is set");
                monitorReturn.PromotionScore = (long)HealthState.NO_ACTION;
            }

            return monitorReturn;
        }

        return new DorraTorReturn { OcfReturnCode = OCF_SUCCESS };
    }

    /// <summary>
    /// Stops the replica. Both timers are stopped before the init result is checked, so they are
    /// halted even when ActionInit fails. Only a primary is then taken offline.
    /// </summary>
    public DorraTorReturn Stop(DorraTorItem item)
    {
        bool success = ActionInit("Stop", item);

        // Stop the Diag (health diag timer).
        _sqlServerAgLease.Stop();
        _sqlServerDiagnose.Stop();

        if (!success)
        {
            return new DorraTorReturn { OcfReturnCode = OCF_FAILED };
        }

        if (role == (byte)RolePRIMARY)
        {
            success = OfflinePrimaryAndWait(true);
            if (!success)
            {
                return new DorraTorReturn { OcfReturnCode = OCF_FAILED };
            }
        }

        return new DorraTorReturn { OcfReturnCode = OCF_SUCCESS };
    }

    /// <summary>
    /// Promotes this replica. It is a no-op success if the replica is already primary. Otherwise it
    /// refuses asynchronous replicas unless SkipPreCheck is set, requires the local sequence number
    /// to be the non-zero maximum, and requires enough reported sequence numbers. It then renews
    /// the lease around an actual failover and reapplies the required synchronized secondaries
    /// count.
    /// </summary>
    public DorraTorReturn Promote(DorraTorItem item)
    {
        bool success = ActionInit("Promote", item);
        if (!success)
        {
            return new DorraTorReturn { OcfReturnCode = OCF_FAILED };
        }

        if (role == (byte)RolePRIMARY)
        {
            return new DorraTorReturn { OcfReturnCode = OCF_SUCCESS };
        }

        (success, var availabilityMode) = GetAvailabilityMode();
        if (!success)
        {
            logger.LogError($"Promote: GetAvailabilityMode either return failed");
            return new DorraTorReturn { OcfReturnCode = OCF_FAILED };
        }
        if (!SkipPreCheck && availabilityMode == AvailabilityModeASYNCHRONOUS_COMMIT)
        {
            logger.LogError($"Promote: GetAvailabilityMode return aysnc replica.");
            return new DorraTorReturn { OcfReturnCode = OCF_FAILED };
        }

        logger.LogInformation($"Promote: promote current {serverInstanceName} to required {Item.CurrentMaster} ");

        // check the param of item: SequenceNumbers

        (success, uint numSequenceNumbers, long maxSequenceNumber, long masterSequenceNumber) = ParsedSequenceNumber(Item.SequenceNumbers, serverInstanceName, logger);
        if (!success || masterSequenceNumber < maxSequenceNumber)
        {
            logger.LogError($"Promote: ParsedSequenceNumber failed or primary {masterSequenceNumber:x} is less than max {maxSequenceNumber:x} on Item.SequenceNumbers, return failure");
            return new DorraTorReturn { OcfReturnCode = OCF_FAILED };
        }

        if (masterSequenceNumber == 0)
        {
            logger.LogError($"Promote: ParsedSequenceNumber on primary " + Item.CurrentMaster + "  is zero, failed");
            return new DorraTorReturn { OcfReturnCode = OCF_FAILED };
        }

        (success, var numRemoteSyncCommitAndConfigOnlyReplicas) = GetNumRemoteSyncCommitAndConfigurationOnlyReplicas(availabilityMode == AvailabilityModeASYNCHRONOUS_COMMIT);
        if (!success)
        {
            logger.LogError("Promote: GetNumRemoteSyncCommitAndConfigurationOnlyReplicas return failed");
            return new DorraTorReturn { OcfReturnCode = OCF_FAILED };
        }
        logger.LogInformation($"Promote: AG has {numRemoteSyncCommitAndConfigOnlyReplicas} SYNCHRONOUS_COMMIT or CONFIGURATION_ONLY replicas");

        // The count must cover the required synchronized secondaries plus this replica. If the
        // calculation yields 1, at least 2 entries must be present, and a single entry fails the
        // promotion.
        int requiredSequenceCount = CalculateRequiredSynchronizedSecondariesToCommit(numRemoteSyncCommitAndConfigOnlyReplicas) + 1;
        if (numSequenceNumbers < requiredSequenceCount)
        {
            logger.LogError($"Promote: existed {numSequenceNumbers} is less than requiredSequneceCount {requiredSequenceCount} return failed");
            return new DorraTorReturn { OcfReturnCode = OCF_FAILED };
        }

        // lastLeaseUpdate is recorded even when the update fails, because the assignment comes
        // before the success check; Demote later measures its retry window from this time.
        success = UpdateExternalLease(Item.PrimaryWriteLeaseDuration);
        lastLeaseUpdate = DateTime.UtcNow;

        if (!success)
        {
            logger.LogError("Promote: before failover: UpdateExternalLease failed");
            return new DorraTorReturn { OcfReturnCode = OCF_FAILED };
        }

        // This passes false, while PreDemote and the secondary check in MonitorInternal pass true
        // and log that call as a test failover.
        success = Failover(false);
        if (!success)
        {
            logger.LogError("Promote: failover failed.");
            return new DorraTorReturn { OcfReturnCode = OCF_FAILED };
        }
        // Setting the role locally lets MonitorInternal below take the primary path without
        // querying the server again.
        role = (byte)RolePRIMARY;

        success = UpdateExternalLease(Item.PrimaryWriteLeaseDuration);
        lastLeaseUpdate = DateTime.UtcNow;

        if (!success)
        {
            logger.LogError("Promote: after failover: UpdateExternalLease failed");
            return new DorraTorReturn { OcfReturnCode = OCF_FAILED };
        }

        lastLeaseUpdate = DateTime.UtcNow;

        (success, var requiredSyncSecondaryCommit) = SetOrGetRequiredSynchronizedSecondariesToCommit(Item.RequiredSynchronizedSecondariesToCommit, true);
        if (!success)
        {
            logger.LogError("Promote: SetOrGetRequiredSynchronizedSecondariesToCommit failed");
            return new DorraTorReturn { OcfReturnCode = OCF_FAILED };
        }
        logger.LogInformation($"Promote: SetOrGetRequiredSynchronizedSecondariesToCommit set to {requiredSyncSecondaryCommit}");

        // A promoted result is reported as plain success for this action. OCF_FAILED or
        // OCF_FAILED_PROMOTED pass through unchanged.
        var returnValue = MonitorInternal();
        if (returnValue != null && returnValue.OcfReturnCode == OCF_RUNNING_PROMOTED)
        {
            returnValue.OcfReturnCode = OCF_SUCCESS;
        }

        return returnValue;
    }

    /// <summary>
    /// Demotes the replica. It always reports success once the replica is known to be offline or
    /// the lease window has run out. The one exception is a failed init with no lease duration,
    /// which returns failure.
    /// </summary>
    public DorraTorReturn Demote(DorraTorItem item)
    {
        DateTime timeStarted = DateTime.UtcNow;
        logger.LogInformation($"Demote: started at {timeStarted}, with PrimaryWriteLeaseDuration {item.PrimaryWriteLeaseDuration}.");

        bool success = ActionInit("Demote", item);

        // incase the action is initialized not successfuly,
        // if a lease duration is given,
        //   wait for lease expiration
        // return success
        if (!success)
        {
            // Without a lease duration there is no safe time to wait for, so failure is returned.
            if (item.PrimaryWriteLeaseDuration < 1)
            {
                logger.LogWarning($"Demote: ActionInit failed with no PrimaryWriteLeaseDuration.");
                return new DorraTorReturn { OcfReturnCode = OCF_FAILED };
            }

            // Wait for lease expiration.
            var timeNow = DateTime.UtcNow;
            // The wait is measured from when Demote began. With a 10 s lease and an init that took
            // 3 s, the thread sleeps about 7 s.
            var targetTime = timeStarted.Add(TimeSpan.FromSeconds(item.PrimaryWriteLeaseDuration));
            if (targetTime > timeNow)
            {
                var sleepDuration = targetTime - timeNow;
                System.Threading.Thread.Sleep(sleepDuration);
            }
            logger.LogInformation($"Demote: ActionInit failed. finished waiting for the lease expiration.");
            return new DorraTorReturn { OcfReturnCode = OCF_SUCCESS };
        }

        logger.LogInformation($"Demote: ActionInit succeeded. do offline.");
        if (role == (byte)RolePRIMARY)
        {
            // If the lease was never renewed on this instance, the window starts now. With a 20 s
            // lease renewed 5 s ago, offline attempts are retried for about 15 s more.
            DateTime lastLeaseUpdates = lastLeaseUpdate < DateTime.MaxValue ? lastLeaseUpdate : DateTime.UtcNow;
            DateTime currUtcTimeNow;
            do
            {
                // The do-while makes at least one attempt. Each failure waits one second before
                // the time check, and success is reported after the loop whether or not an attempt
                // worked.
                success = OfflinePrimaryAndWait(false);
                logger.LogInformation($"Demote: OfflinePrimaryAndWait is return {success}");

                if (success)
                {
                    break;
                }

                System.Threading.Thread.Sleep(1000);
                currUtcTimeNow = DateTime.UtcNow;

            } while (currUtcTimeNow.Subtract(TimeSpan.FromSeconds(Item.PrimaryWriteLeaseDuration)) < lastLeaseUpdates);
        }

        return new DorraTorReturn { OcfReturnCode = OCF_SUCCESS };
    }

    /// <summary>
    /// Runs a plain health check: init, then MonitorInternal, which may also change the role.
    /// </summary>
    public DorraTorReturn Monitor(DorraTorItem item)
    {
        bool success = ActionInit("Monitor", item);
        if (!success)
        {
            return new DorraTorReturn { OcfReturnCode = OCF_FAILED };
        }

        return MonitorInternal();
    }

    /// <summary>
    /// On a primary, reapplies the required synchronized secondaries setting. On every role,
    /// returns the local sequence number so the caller can compare replicas before a start.
    /// </summary>
    public DorraTorReturn PreStart(DorraTorItem item)
    {
        bool success = ActionInit("PreStart", item);
        if (!success)
        {
            return new DorraTorReturn { OcfReturnCode = OCF_FAILED };
        }

        if (role == (byte)RolePRIMARY)
        {
            (success, var requiredSyncSecondaryCommit) = SetOrGetRequiredSynchronizedSecondariesToCommit(Item.RequiredSynchronizedSecondariesToCommit, true);
            if (!success)
            {
                logger.LogError($"PreStart: SetOrGetRequiredSynchronizedSecondariesToCommit( {Item.RequiredSynchronizedSecondariesToCommit} ) failed.");
                return new DorraTorReturn { OcfReturnCode = OCF_FAILED };
            }
            logger.LogInformation($"PreStart: SetOrGetRequiredSynchronizedSecondariesToCommit set to {requiredSyncSecondaryCommit}.");
        }

        (success, long sequenceNumber) = GetSequenceNumber();

        if (!success)
        {
            logger.LogError($"PreStart: GetSequenceNumber failed.");
            return new DorraTorReturn { OcfReturnCode = OCF_FAILED };
        }
        logger.LogInformation($"PreStart({Item.AgName}): GetSequenceNumber return {sequenceNumber:x}");
        return new DorraTorReturn { OcfReturnCode = OCF_SUCCESS, SequenceNumber = sequenceNumber };
    }

    /// <summary>
    /// On a primary, reapplies the required synchronized secondaries setting after a stop; other
    /// roles just report success.
    /// </summary>
    public DorraTorReturn PostStop(DorraTorItem item)
    {
        bool success = ActionInit("PostStop", item);
        if (!success)
        {
            return new DorraTorReturn { OcfReturnCode = OCF_FAILED };
        }

        if (role == (byte)RolePRIMARY)
        {
            (success, int requiredSyncSecondaryCommit) = SetOrGetRequiredSynchronizedSecondariesToCommit(Item.RequiredSynchronizedSecondariesToCommit, true);
            if (!success)
            {
                logger.LogError($"PostStop: SetOrGetRequiredSynchronizedSecondariesToCommit( {Item.RequiredSynchronizedSecondariesToCommit} ) failed.");
                return new DorraTorReturn { OcfReturnCode = OCF_FAILED };
            }
            logger.LogInformation($"PostStop: SetOrGetRequiredSynchronizedSecondariesToCommit set to {requiredSyncSecondaryCommit} ");
        }

        return new DorraTorReturn { OcfReturnCode = OCF_SUCCESS };
    }

    /// <summary>
    /// Reports the local sequence number before a promotion. Only synchronous-commit and
    /// configuration-only replicas query it; any other mode reports 0.
    /// </summary>
    public DorraTorReturn PrePromote(DorraTorItem item)
    {
        bool success = ActionInit("PrePromote", item);
        if (!success)
        {
            return new DorraTorReturn { OcfReturnCode = OCF_FAILED };
        }

        (success, var availabilityMode) = GetAvailabilityMode();
        if (!success)
        {
            logger.LogError("PostPromote: GetAvailabilityMode failed.");
            return new DorraTorReturn { OcfReturnCode = OCF_FAILED };
        }

        long sequenceNumber = 0;
        if (availabilityMode == AvailabilityModeSYNCHRONOUS_COMMIT ||
            availabilityMode == AvailabilityModeCONFIGURATION_ONLY)
        {

            (success, sequenceNumber) = GetSequenceNumber();
            if (!success)
            {
                logger.LogError("PostPromote: GetSequenceNumber failed.");
                return new DorraTorReturn { OcfReturnCode = OCF_FAILED };
            }
        }

        logger.LogInformation($"PrePromote({Item.AgName}): GetSequenceNumber return {sequenceNumber:x}");
        return new DorraTorReturn { OcfReturnCode = OCF_SUCCESS, SequenceNumber = sequenceNumber };
    }

    /// <summary>
    /// After a promotion elsewhere, a primary reapplies its commit setting. A non-primary counts
    /// one more offline, restarts the role-change window, and, if it is SECONDARY, is taken
    /// offline. A RESOLVING replica only has its counters updated.
    /// </summary>
    public DorraTorReturn PostPromote(DorraTorItem item)
    {
        bool success = ActionInit("PostPromote", item);
        if (!success)
        {
            return new DorraTorReturn { OcfReturnCode = OCF_FAILED };
        }

        if (role == (byte)RolePRIMARY)
        {
            (success, int requiredSyncSecondaryCommit) = SetOrGetRequiredSynchronizedSecondariesToCommit(Item.RequiredSynchronizedSecondariesToCommit, true);
            if (!success)
            {
                logger.LogError($"PostPromote: SetOrGetRequiredSynchronizedSecondariesToCommit( {Item.RequiredSynchronizedSecondariesToCommit} ) failed.");
                return new DorraTorReturn { OcfReturnCode = OCF_FAILED };
            }
            logger.LogInformation($"PostPromote: SetOrGetRequiredSynchronizedSecondariesToCommit set to {requiredSyncSecondaryCommit}");
        }
        else
        {
            secondaryOfflineCount += 1;
            roleChangedStart = DateTime.UtcNow;
            if (role == (byte)RoleSECONDARY)
            {
                success = OfflinePrimaryAndWait(true);
                if (!success)
                {
                    logger.LogError("PostPromote: OfflinePrimaryAndWait() failed.");
                    return new DorraTorReturn { OcfReturnCode = OCF_FAILED };
                }
            }

            logger.LogInformation($"PostPromote: Secondary or resolving : secondaryOfflineCount {secondaryOfflineCount}, roleChangedStart {roleChangedStart}, role {role}");
        }

        return new DorraTorReturn { OcfReturnCode = OCF_SUCCESS };
    }

    /// <summary>
    /// Before a demotion, runs Failover(true) and reports its outcome without changing the role.
    /// </summary>
    public DorraTorReturn PreDemote(DorraTorItem item)
    {
        bool success = ActionInit("PreDemote", item);
        if (!success)
        {
            return new DorraTorReturn { OcfReturnCode = OCF_FAILED };
        }

        success = Failover(true);
        if (!success)
        {
            logger.LogError("PreDemote: test failover failed.");
            return new DorraTorReturn { OcfReturnCode = OCF_FAILED };
        }

        return new DorraTorReturn { OcfReturnCode = OCF_SUCCESS };
    }

    /// <summary>
    /// Retunes the diagnose and lease timers from the AG's own settings, then decides the result by
    /// role. A primary with no master, or whose master is not this instance, is handled first. Then
    /// primaries go to PrimaryMonitor, a non-primary named as master fails, and RESOLVING may move
    /// to SECONDARY. A secondary runs a test failover, which sets the promotion score.
    /// </summary>
    protected DorraTorReturn MonitorInternal()
    {
        bool noMaster = string.IsNullOrWhiteSpace(Item.CurrentMaster);
        // When the action is anything other than monitor, the offline, resolving and test-failover
        // steps are skipped, and a secondary treats its test failover as passed.
        bool IsAgMonitorOperation = !string.IsNullOrWhiteSpace(Item.Action) && Item.Action.Equals("monitor", StringComparison.OrdinalIgnoreCase);

        // Get the server service diagnose monitor interval from the Ag configuration
        // or DorraTorConfig section.
        uint serverDiagnoseInterval = ServerDiagnoseInterval;
        // set treshold to DM configured treshold or SQLServer treshold.
        uint faultCondition = ServerFailureConditionLevel;

        // Get the SQLServer health check timeout
        var (healthCheckTimeoutSucceeds, healthCheckTimeOut) = GetHealthCheckTimeoutInMS();

        // Timeouts under 10 s are ignored. Otherwise the value is rounded up to whole seconds and
        // divided by 3: 30000 ms gives 30 / 3 = 10 s, and 10001 ms gives 11 / 3 = 3 s.
        if (healthCheckTimeoutSucceeds && healthCheckTimeOut >= 10 * 1000)
        {
            serverDiagnoseInterval = (uint)((healthCheckTimeOut + 1000 - 1) / 1000 / 3);
            logger.LogInformation($"MonitorInternal: Update diagnose interval from ag configure timeout {serverDiagnoseInterval}");
        }

        var (faultConditionLevelGetSucceed, faultConditionLevel) = GetFailureConditionLevel();

        // Only levels from 1 up to HealthCheckLevel.SYSTEM replace the configured level; anything
        // else keeps ServerFailureConditionLevel.
        if (faultConditionLevelGetSucceed && faultConditionLevel >= 1 && faultConditionLevel <= (int)HealthCheckLevel.SYSTEM)
        {
            faultCondition = (uint)faultConditionLevel;
            logger.LogInformation($"MonitorInternal: Update diagnose failure level from ag configure failure condition level {faultCondition}");
        }

        // The diagnose timer is retuned on every monitor, even when neither value changed.
        _sqlServerDiagnose.Update(serverDiagnoseInterval, serverDiagnoseInterval * 2, faultCondition);

        // This differs from the constructor: here the diagnose interval is raised to at least the
        // default. Lease 0 with interval 10 gives max(15, 10) = 15.
        int leaseDuration = Item.PrimaryWriteLeaseDuration > 0 ? (int)Item.PrimaryWriteLeaseDuration : Math.Max(DefaultDiagPollIntervalSeconds, (int)serverDiagnoseInterval);
        // The lease monitor receives the role as loaded by ActionInit, before any role change made
        // further down.
        _sqlServerAgLease.Update(leaseDuration, leaseDuration / 3, role);

        // A primary during a monitor with no master named reports itself promoted and hands back a
        // lease expiry, without any further checks. A lease under 3 s is rejected.
        if (role == (byte)RolePRIMARY && IsAgMonitorOperation && noMaster)
        {
            logger.LogInformation("MonitorInternal: Skipping monitor for primary...");

            if (Item.PrimaryWriteLeaseDuration < 3)
            {
                logger.LogError($"MonitorInternal: NoMaster PrimaryWriteLeaseDuration {Item.PrimaryWriteLeaseDuration} invalid");
                return new DorraTorReturn { OcfReturnCode = OCF_FAILED };
            }

            logger.LogInformation("NoMaster - time now: " + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + " \n");
            var monitorReturn = new DorraTorReturn { OcfReturnCode = OCF_RUNNING_PROMOTED };
            // The expiry is now plus the lease in UTC, formatted to the second. For example, a 10
            // s lease issued at 12:00:00 gives 120010 in the time part.
            var expiryTime = DateTime.UtcNow.AddMilliseconds(Item.PrimaryWriteLeaseDuration * 1000);
            monitorReturn.LeaseExpiry = expiryTime.ToString("yyyyMMddHHmmss");
            return monitorReturn;
        }
        else if ((role == (byte)RolePRIMARY && !serverInstanceName.Equals(Item.CurrentMaster, StringComparison.OrdinalIgnoreCase)) && IsAgMonitorOperation)
        {
            // quit the current role
            // The stack sees an unplanned fail of the DB and forcefully brings its role to “Slave”.
            bool success2 = OfflinePrimaryAndWait(true);
            if (!success2)
            {
                return new DorraTorReturn { OcfReturnCode = OCF_FAILED };
            }
            role = (byte)RoleRESOLVING;
        }

        logger.LogInformation("MonitorInternal: instanceName " + serverInstanceName + ", current master is " + Item.CurrentMaster);

        // Reached as primary only when the master matches this instance or the action is not a
        // monitor.
        if (role == (byte)RolePRIMARY)
        {
            return PrimaryMonitor();
        }

        // A non-primary that the cluster names as master contradicts the server's role, so the
        // action is failed and the cluster retries it.
        if (serverInstanceName.Equals(Item.CurrentMaster, StringComparison.OrdinalIgnoreCase) &&
            IsAgMonitorOperation)
        {
            logger.LogError($"MonitorInternal: detect unmatched master. role {role}, serverInstanceName {serverInstanceName}, currentMaster {Item.CurrentMaster}.");
            // Return OCF_FAILED indicating that post verification failed and cluster service has to retry this action.
            return new DorraTorReturn { OcfReturnCode = OCF_FAILED };
        }

        // We are not master. See if it's time that we ditch RESOLVING and head to a stable state.
        if (role == (byte)RoleRESOLVING && IsAgMonitorOperation)
        {
            // ResolvingMonitor updates the role field through the ref, so a switch to SECONDARY
            // takes effect for the checks below; a null result means continue.
            var returnValue = ResolvingMonitor(noMaster, ref role);
            if (returnValue != null)
            {
                return returnValue;
            }
        }


        var (success, availabilityMode) = GetAvailabilityMode();
        if (!success)
        {
            logger.LogError("MonitorInternal: Could not query availability mode");
            return new DorraTorReturn { OcfReturnCode = OCF_FAILED };
        }

        byte promotionScore = (byte)HealthState.NO_ACTION;
        bool isSecondaryTestFailoverSucceed = false;
        if (role == (byte)RoleSECONDARY)
        {
            isSecondaryTestFailoverSucceed = IsAgMonitorOperation ? Failover(true) : true;
            DateTime currentTime = DateTime.UtcNow;
            logger.LogInformation($"MonitorInternal: isFailoverTestSucceeded {isSecondaryTestFailoverSucceed}, secondaryOfflineCount {secondaryOfflineCount}, roleChangedStart {roleChangedStart}, current {currentTime}");

            // Retries an offline only when the test failover failed, retries remain, and the wait
            // has passed. With RoleChangeWaitMin 60 and a window that started at 12:00:00, no
            // retry happens before 12:01:00. The counter rises before the attempt, so a failed
            // attempt also uses up a retry.
            if (!isSecondaryTestFailoverSucceed &&
                secondaryOfflineCount < SecondaryOfflineRetryMax &&
                (roleChangedStart + TimeSpan.FromSeconds(RoleChangeWaitMin)) <= currentTime)
            {
                logger.LogInformation("MonitorInternal: Failover Test return false. retry offline on instanceName " + serverInstanceName + ", current master is " + Item.CurrentMaster);
                // Set stack to offline to cause a secondry to be promoted to master
                // and continue to try to fix this backup
                secondaryOfflineCount += 1;
                success = OfflinePrimaryAndWait(true);
                if (!success)
                {
                    logger.LogError("MonitorInternal: OfflinePrimaryAndWait() failed.");
                    return new DorraTorReturn { OcfReturnCode = OCF_FAILED };
                }
                // The replica becomes RESOLVING and the window restarts, so ResolvingMonitor waits
                // a full RoleChangeWaitMin before making it secondary again.
                roleChangedStart = currentTime;
                role = (byte)RoleRESOLVING;
            }

            // Only a successful real test during a monitor clears the counter, because non-monitor
            // actions treat the test as passed without running it.
            if (isSecondaryTestFailoverSucceed && IsAgMonitorOperation)
            {
                secondaryOfflineCount = 0;
            }
        }

        promotionScore = (byte)(isSecondaryTestFailoverSucceed ? HealthState.OK : HealthState.NO_ACTION);
        // OK is reported only for a secondary that passed, and any score is sent only in
        // synchronous-commit mode; every other mode gets 0. A RESOLVING replica in synchronous
        // mode gets NO_ACTION.
        return new DorraTorReturn { OcfReturnCode = OCF_SUCCESS, PromotionScore = availabilityMode == AvailabilityModeSYNCHRONOUS_COMMIT ? promotionScore : 0 };
    }

    /// <summary>
    /// Checks a primary. A configuration commit running longer than
    /// DisablePrimaryOnQuorumTimeoutAfter takes the primary offline and reports
    /// OCF_FAILED_PROMOTED. Otherwise it stamps a lease expiry and reports the diagnose health. A
    /// healthy primary is scored BEST, or DB_OFFLINE when database failover mode is on and some AG
    /// database is not online.
    /// </summary>
    protected DorraTorReturn PrimaryMonitor()
    {
        DorraTorReturn returnValue = new DorraTorReturn();

        var (success, commitStartTime) = GetCurrentConfigurationCommitStartTime();
        if (!success)
        {
            logger.LogError("PrimaryMonitor: could not get last configuration commit time");
            returnValue.OcfReturnCode = OCF_FAILED;
            return returnValue;
        }

        // If there is any config commit in progress for more than the alotted time out, simulate demote (offline() to release the connecting nodes.
        if (commitStartTime < DateTime.UtcNow.Subtract(TimeSpan.FromSeconds(DisablePrimaryOnQuorumTimeoutAfter)))
        {
            logger.LogError("PrimaryMonitor: There is a configuration commit in progress since " + commitStartTime.ToString() + ". Not renewing lease.");
            success = OfflinePrimaryAndWait(true);
            if (!success)
            {
                logger.LogError("PrimaryMonitor: OfflinePrimaryAndWait failed ");
                returnValue.OcfReturnCode = OCF_FAILED;
            }
            else
            {
                logger.LogError("PrimaryMonitor: OfflinePrimaryAndWait succeeded. return OCF_FAILED_PROMOTED to start promotion others. ");
                returnValue.OcfReturnCode = OCF_FAILED_PROMOTED;
            }
            return returnValue;
        }

        var leaseExpiryTime = DateTime.UtcNow.AddMilliseconds(Item.PrimaryWriteLeaseDuration * 1000);
        returnValue.LeaseExpiry = leaseExpiryTime.ToString("yyyyMMddHHmmss");

        // An unhealthy result keeps the lease expiry but sets no promotion score.
        if (!_sqlServerDiagnose.IsHealthy)
        {
            returnValue.OcfReturnCode = OCF_FAILED_PROMOTED;
            return returnValue;
        }

        returnValue.PromotionScore = (byte)HealthState.BEST;
        returnValue.OcfReturnCode = OCF_RUNNING_PROMOTED;

        (success, var fDbFailoverMode) = GetDBFailoverMode();
        if (success && fDbFailoverMode)
        {
            logger.LogInformation("PrimaryMonitor: fDbFailoverMode is true.");
            (success, var numDbNotOnline) = GetAgDbNotOnlineCount();
            if (success && numDbNotOnline > 0)
            {
                logger.LogWarning($"PrimaryMonitor: Some databases in ag {Item.AgName} is not online and fDbFailoverMode is true.");
                returnValue.PromotionScore = (byte)HealthState.DB_OFFLINE;
            }
        }

        return returnValue;
    }

    /// <summary>
    /// Moves a RESOLVING replica to SECONDARY once a master is named and RoleChangeWaitMin has
    /// passed since roleChangedStart. It returns null when it succeeds or is still waiting, and
    /// returns a failure result only if setting the secondary role fails.
    /// </summary>
    protected DorraTorReturn? ResolvingMonitor(bool noMaster, ref byte role)
    {
        var currentTime = DateTime.UtcNow;
        logger.LogInformation($"ResolvingMonitor: noMaster {noMaster}, role {role}, roleChangedStart {roleChangedStart}, current {currentTime}");

        if (!noMaster && (roleChangedStart + TimeSpan.FromSeconds(RoleChangeWaitMin)) <= currentTime)
        {
            logger.LogInformation("ResolvingMonitor: setting role to secondary.");
            bool success = SetRoleToSecondaryAndWait();
            if (!success)
            {
                logger.LogError("ResolvingMonitor: setting to secondary failed.");
                return new DorraTorReturn { OcfReturnCode = OCF_FAILED };
            }

            // The role parameter is a ref and MonitorInternal passes the field itself, so this
            // assignment updates the shared role field.
            role = (byte)RoleSECONDARY;
            roleChangedStart = DateTime.UtcNow;
            logger.LogInformation($"ResolvingMonitor: role change to {role}");
        }

        return null;
    }

    /// <summary>
    /// Uses reflection to list every public property as "Name:value, ", writing "null" for null
    /// values and keeping a trailing separator. For example: "AgName:ag1, CurrentMaster:null, ".
    /// </summary>
    static string GetPropertiesAsString(object obj)
    {
        Type t = obj.GetType();

        System.Reflection.PropertyInfo[] propertiesInfos = t.GetProperties();
        string strPropValList = "";
        foreach (System.Reflection.PropertyInfo propInfo in propertiesInfos)
        {
            object propValue = propInfo.GetValue(obj, null) ?? "null";
            strPropValList = strPropValList + propInfo.Name + ":" + propValue + ", ";
        }

        return strPropValList;
    }
}

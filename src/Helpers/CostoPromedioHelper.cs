/*
 * Makes sure the scalar SQL function dbo.fn_CostoPromedio exists on the connected database, then
 * gives it the full weighted-average cost body. EnsureFnCostoPromedio creates a stub that returns
 * 0 whenever the function is missing, on every call. Only the first call that gets past that step
 * tries the ALTER, and it does so under an exclusive session app lock so concurrent clients do not
 * alter the function at the same time. Two static flags shared by all calls hold the once-only and
 * permission state. ALTER failures are only reported through the optional log callback, and the
 * stub or the existing body stays in place.
 */
using System;
using System.Data.SqlClient;

namespace DravaVo.Helpers
{
    /// <summary>
    /// Crea/actualiza la función dbo.fn_CostoPromedio necesaria para reportes.
    /// </summary>
    public static class CostoPromedioHelper
    {
        /// <summary>
        /// Set to true before the ALTER is tried, so later calls skip it whether the attempt
        /// succeeded, failed or was skipped for lack of the lock.
        /// </summary>
        private static bool _alterAttempted = false;
        /// <summary>
        /// Set only when the ALTER fails with SQL error 229 or a message that mentions permission.
        /// </summary>
        private static bool _noAlterPermission = false;

        /// <summary>
        /// The connection must already be open, because the commands run on it directly. Only a
        /// null connection or a failure while creating the stub makes this method throw.
        /// </summary>
        public static void EnsureFnCostoPromedio(SqlConnection connection, Action<string> log = null)
        {
            if (connection == null) throw new ArgumentNullException(nameof(connection));

            // Runs before the once-only guard, so a function that was dropped later is created
            // again as the stub.
            CreateStubIfMissing(connection);

            if (_alterAttempted) return;
            // Set before the attempt, so a failed ALTER is not retried by later calls.
            _alterAttempted = true;

            if (_noAlterPermission) return;

            TryAlterFunctionWithAppLock(connection, log);
        }

        private static void CreateStubIfMissing(SqlConnection connection)
        {
            // OBJECT_ID with type 'FN' finds only scalar functions. The CREATE is wrapped in EXEC
            // because CREATE FUNCTION must be alone in its batch. The stub has the same parameters
            // and return type as the real body, so callers can use it before the ALTER succeeds.
            string sqlCreateStub = @"
IF OBJECT_ID('dbo.fn_CostoPromedio', 'FN') IS NULL
BEGIN
    EXEC('CREATE FUNCTION dbo.fn_CostoPromedio
    (
        @sEmpresa   varchar(8),
        @sProId     varchar(30),
        @sFacVenFec date
    )
    RETURNS decimal(18,4)
    AS
    BEGIN
        RETURN 0;
    END');
END";

            using (var cmd = new SqlCommand(sqlCreateStub, connection))
            {
                // A timeout of 0 means the command may run without a time limit.
                cmd.CommandTimeout = 0;
                cmd.ExecuteNonQuery();
            }
        }

        private static void TryAlterFunctionWithAppLock(SqlConnection connection, Action<string> log)
        {
            // -999 means no lock was obtained. The finally block releases the lock only when this
            // value is 0 or more.
            int lockRes = -999;

            try
            {
                // sp_getapplock waits up to 5000 ms and returns 0 or 1 when the lock is granted,
                // or a negative code on timeout, deadlock or error. With the Session owner, the
                // lock is not tied to a transaction and must be released explicitly.
                string sqlLock = @"
DECLARE @res int;
EXEC @res = sp_getapplock
    @Resource = 'DravaVo.fn_CostoPromedio.Alter',
    @LockMode = 'Exclusive',
    @LockOwner = 'Session',
    @LockTimeout = 5000;
SELECT @res;";

                using (var cmdLock = new SqlCommand(sqlLock, connection))
                {
                    cmdLock.CommandTimeout = 0;
                    object scalar = cmdLock.ExecuteScalar();
                    // If the query returns null or DBNull, lockRes stays -999 and is treated as
                    // not granted.
                    if (scalar != null && scalar != DBNull.Value)
                        lockRes = Convert.ToInt32(scalar);
                }

                // Another session holds the lock or the request failed. The function is left as it
                // is, and because lockRes is negative, the finally block releases nothing.
                if (lockRes < 0)
                {
                    log?.Invoke($"[CostoPromedio] No se pudo obtener applock (res={lockRes}). Se omite ALTER.");
                    return;
                }

                try
                {
                    // The body reads two company settings from CfgEmp and copies the product's
                    // stock rows up to the given date into a table variable, numbered by date,
                    // time and id. It walks them in that order, keeping a running balance and
                    // average. An entry on a positive balance blends the costs and rounds to whole
                    // units: a balance of 10 at 100 plus 5 units at 130 gives (1000 + 650) / 15 =
                    // 110. On a zero balance, a positive entry cost replaces the average. Origin
                    // codes not listed count as neither entry nor exit. CfgImpReg = 6 selects
                    // which codes count as entries.
                    string sqlAlter = @"
ALTER FUNCTION dbo.fn_CostoPromedio
(
    @sEmpresa   varchar(8),
    @sProId     varchar(30),
    @sFacVenFec date
)
RETURNS decimal(18,4)
AS
BEGIN
    -- (tu cuerpo exacto tal cual)
    DECLARE @CfgAsnCosPro int = 0,
            @CfgImpReg    int = 0;

    SELECT
        @CfgAsnCosPro = ISNULL(CfgAsnCosPro,0),
        @CfgImpReg    = ISNULL(CfgImpReg,0)
    FROM CfgEmp
    WHERE CfgEmpId = @sEmpresa;

    DECLARE @Mov TABLE
    (
        rn        int PRIMARY KEY,
        StkId     bigint,
        StkFec    date,
        StkHora   varchar(20),
        StkCant   decimal(18,4),
        StkOri    char(2),
        StkCosCom decimal(18,4)
    );

    INSERT INTO @Mov (rn, StkId, StkFec, StkHora, StkCant, StkOri, StkCosCom)
    SELECT
        ROW_NUMBER() OVER (ORDER BY s.StkFec, s.StkHora, s.StkId),
        s.StkId,
        s.StkFec,
        CAST(s.StkHora AS varchar(20)),
        CAST(ISNULL(s.StkCant,0) AS decimal(18,4)),
        s.StkOri,
        CAST(ISNULL(s.StkCosCom,0) AS decimal(18,4))
    FROM stock s
    WHERE s.StkEmp = @sEmpresa
      AND s.StkProId = @sProId
      AND s.StkFec <= @sFacVenFec;

    DECLARE @MaxRn int = (SELECT ISNULL(MAX(rn),0) FROM @Mov);

    DECLARE
        @Saldo     decimal(18,4) = 0,
        @Promedio  decimal(18,4) = 0,
        @CostoPro  decimal(18,4) = 0,
        @contar    int = 0;

    DECLARE
        @rn        int = 1,
        @StkOri    char(2),
        @StkCant   decimal(18,4),
        @StkCosCom decimal(18,4),
        @Entrada   decimal(18,4),
        @Salida    decimal(18,4),
        @CostoMov  decimal(18,4);

    WHILE @rn <= @MaxRn
    BEGIN
        SELECT
            @StkOri = StkOri,
            @StkCant = StkCant,
            @StkCosCom = StkCosCom
        FROM @Mov
        WHERE rn = @rn;

        SET @Entrada = 0; SET @Salida = 0; SET @CostoMov = 0;
        SET @contar = @contar + 1;

        IF @StkOri IN ('SA','FC','DE','NC','ES')
        BEGIN
            SET @Entrada = @StkCant;
            SET @CostoMov = @StkCosCom;
        END
        ELSE IF @StkOri = 'SE'
        BEGIN
            SET @Salida = @StkCant;
            SET @CostoMov = @CostoPro;
        END
        ELSE IF @StkOri IN ('TO','RE')
        BEGIN
            SET @Salida = @StkCant;
            SET @CostoMov = 0;
        END
        ELSE IF @StkOri IN ('TD','TL','NV')
        BEGIN
            SET @Entrada = @StkCant;
            SET @CostoMov = @CostoPro;
        END
        ELSE IF @StkOri = 'FV'
        BEGIN
            SET @Salida = @StkCant;
            SET @CostoMov = 0;
        END

        IF (@Entrada > 0 AND @StkOri <> 'TL') AND (@CfgImpReg <> 6)
        BEGIN
            IF @Saldo = 0
            BEGIN
                IF @StkCosCom > 0 SET @CostoPro = @StkCosCom;
            END
            ELSE IF (@Saldo + @Entrada) <> 0
            BEGIN
                IF @StkOri <> 'NV'
                    SET @CostoPro = ROUND(((@Promedio * @Saldo) + (@StkCosCom * @Entrada)) / (@Saldo + @Entrada), 0);
                ELSE
                    SET @CostoPro = ROUND(((@Promedio * @Saldo) + (@CostoMov * @Entrada)) / (@Saldo + @Entrada), 0);
            END
        END
        ELSE
        BEGIN
            IF (
                   ( @Entrada > 0 AND @StkOri <> 'TL' AND @StkOri <> 'TD' )
                OR ( @Entrada > 0 AND @StkOri = 'TD' AND @contar = 1 )
               ) AND (@CfgImpReg = 6)
            BEGIN
                IF @Saldo = 0
                BEGIN
                    IF @StkCosCom > 0 SET @CostoPro = @StkCosCom;
                END
                ELSE IF (@Saldo + @Entrada) <> 0
                BEGIN
                    IF @StkOri <> 'NV'
                        SET @CostoPro = ROUND(((@Promedio * @Saldo) + (@StkCosCom * @Entrada)) / (@Saldo + @Entrada), 0);
                    ELSE
                        SET @CostoPro = ROUND(((@Promedio * @Saldo) + (@CostoMov * @Entrada)) / (@Saldo + @Entrada), 0);
                END
            END
        END

        SET @Saldo = @Saldo + (@Entrada - @Salida);

        IF @CfgAsnCosPro = 0
        BEGIN
            IF @CostoPro <> 0 SET @Promedio = @CostoPro;
        END
        ELSE
        BEGIN
            IF @CostoPro < 0 SET @CostoPro = 0;
            IF @CostoPro <> 0 SET @Promedio = @CostoPro;
        END

        SET @rn = @rn + 1;
    END

    RETURN @CostoPro;
END";

                    using (var cmdAlter = new SqlCommand(sqlAlter, connection))
                    {
                        // No time limit, so a long wait on schema locks does not abort the ALTER.
                        cmdAlter.CommandTimeout = 0;
                        cmdAlter.ExecuteNonQuery();
                    }

                    log?.Invoke("[CostoPromedio] ALTER FUNCTION aplicado correctamente.");
                }
                catch (SqlException ex)
                {
                    // 229 is SQL Server's permission-denied error. The message check also catches
                    // other errors whose text mentions permission.
                    if (ex.Number == 229 || ex.Message.IndexOf("permission", StringComparison.OrdinalIgnoreCase) >= 0)
                        _noAlterPermission = true;

                    // The exception is not rethrown, so callers keep working with the stub or the
                    // previous body.
                    log?.Invoke($"[CostoPromedio] No se pudo aplicar ALTER FUNCTION. Se continúa con stub. SQL: {ex.Number} - {ex.Message}");
                }
            }
            catch (Exception ex)
            {
                // Catches failures of the lock query and any non-SQL error. Nothing propagates
                // from this method.
                log?.Invoke("[CostoPromedio] Error inesperado. Se continúa con stub. " + ex.Message);
            }
            finally
            {
                // Releases only a lock this call obtained. A session-owned lock would otherwise
                // remain held on this session.
                if (lockRes >= 0)
                {
                    try
                    {
                        // Any error during release is swallowed, so it cannot replace the outcome
                        // already logged.
                        using (var cmdUnlock = new SqlCommand(
                            "EXEC sp_releaseapplock @Resource='DravaVo.fn_CostoPromedio.Alter', @LockOwner='Session';",
                            connection))
                        {
                            cmdUnlock.CommandTimeout = 0;
                            cmdUnlock.ExecuteNonQuery();
                        }
                    }
                    catch { /* ignore */ }
                }
            }
        }
    }
}

/*
 * Stores clinical workflow definitions in SQL Server as a catalog row per key plus revision and
 * audit tables, using optimistic concurrency on DraftRevision. Reads open their own connection and
 * map rows through Read. Each write first passes its JSON through ValidateDocument, then runs one
 * SQL batch inside a transaction in WriteAsync. The batch bumps DraftRevision only when the
 * caller's expected revision still matches, so a stale editor gets error 51001, which surfaces as
 * WorkflowCatalogConflictException. Every successful write also adds one revision row and one
 * audit row tagged with the new revision number.
 */
using Microsoft.Data.SqlClient;
using System.Text.Json;
namespace PeldaTia.ClassLibrary.Workflows;
public sealed class SqlWorkflowCatalogStore(string connectionString):IWorkflowCatalogStore
{
 private readonly string cs=connectionString;
 /// <summary>
 /// Read maps by ordinal, so this column order must stay in step with the indexes used there.
 /// </summary>
 private const string Columns="WorkflowKey,DraftRevision,DraftJson,PublishedRevision,PublishedJson,IsEnabled,UpdatedAt,UpdatedBy,ReviewNote";
 public async Task<IReadOnlyList<WorkflowCatalogEntry>> ListAsync(CancellationToken ct=default)
 {
  await using var c=new SqlConnection(cs);await c.OpenAsync(ct);
  await using var q=new SqlCommand("SELECT "+Columns+" FROM dbo.ClinicalWorkflowCatalog ORDER BY WorkflowKey",c);
  await using var r=await q.ExecuteReaderAsync(ct);var rows=new List<WorkflowCatalogEntry>();
  while(await r.ReadAsync(ct))rows.Add(Read(r));return rows;
 }
 public async Task<WorkflowCatalogEntry?> FindAsync(string key,CancellationToken ct=default)
 {
  await using var c=new SqlConnection(cs);await c.OpenAsync(ct);
  await using var q=new SqlCommand("SELECT "+Columns+" FROM dbo.ClinicalWorkflowCatalog WHERE WorkflowKey=@key",c);
  q.Parameters.Add("@key",System.Data.SqlDbType.NVarChar,80).Value=key;
  // Returns null when no row has the key; WorkflowKey is expected to be unique, so only the first
  // row is read.
  await using var r=await q.ExecuteReaderAsync(ct);return await r.ReadAsync(ct)?Read(r):null;
 }
 public async Task<IReadOnlyList<WorkflowCatalogRevision>> HistoryAsync(string key,CancellationToken ct=default)
 {
  await using var c=new SqlConnection(cs);await c.OpenAsync(ct);
  // Newest revision comes first.
  await using var q=new SqlCommand("SELECT Revision,DefinitionJson,Actor,CreatedAt,ReviewNote FROM dbo.ClinicalWorkflowRevisions WHERE WorkflowKey=@key ORDER BY Revision DESC",c);
  q.Parameters.Add("@key",System.Data.SqlDbType.NVarChar,80).Value=key;
  await using var r=await q.ExecuteReaderAsync(ct);var rows=new List<WorkflowCatalogRevision>();
  while(await r.ReadAsync(ct))
   rows.Add(new(key,r.GetInt32(0),r.GetString(1),r.GetString(2),r.GetDateTime(3),r.IsDBNull(4)?null:r.GetString(4)));
  return rows;
 }
 public async Task SaveDraftAsync(string key,string json,int expectedRevision,string actor,CancellationToken ct=default)
 {
  // Rejects bad or oversized JSON before any connection is opened.
  ValidateDocument(key,json);
  // With @expected 0 the key must not exist yet, and UPDLOCK,HOLDLOCK keep a concurrent insert of
  // the same key waiting until commit; the new row starts at revision 1. Otherwise the update only
  // matches when DraftRevision still equals @expected, e.g. 3 becomes 4, and the history and audit
  // rows are written as @expected+1, which is 4.
  const string sql="""
IF @expected=0
BEGIN
    IF EXISTS(SELECT 1 FROM dbo.ClinicalWorkflowCatalog WITH (UPDLOCK,HOLDLOCK) WHERE WorkflowKey=@key)
        THROW 51001, 'Workflow revision conflict', 1;
    INSERT dbo.ClinicalWorkflowCatalog(WorkflowKey,DraftRevision,DraftJson,IsEnabled,UpdatedAt,UpdatedBy)
    VALUES(@key,1,@json,0,SYSUTCDATETIME(),@actor);
END
ELSE
BEGIN
    UPDATE dbo.ClinicalWorkflowCatalog SET DraftRevision=DraftRevision+1,DraftJson=@json,UpdatedAt=SYSUTCDATETIME(),UpdatedBy=@actor
    WHERE WorkflowKey=@key AND DraftRevision=@expected;
    IF @@ROWCOUNT=0 THROW 51001, 'Workflow revision conflict', 1;
END;
INSERT dbo.ClinicalWorkflowRevisions(WorkflowKey,Revision,DefinitionJson,Actor,CreatedAt)
VALUES(@key,@expected+1,@json,@actor,SYSUTCDATETIME());
INSERT dbo.ClinicalWorkflowAudit(WorkflowKey,Revision,Action,Actor,CreatedAt)
VALUES(@key,@expected+1,'draft',@actor,SYSUTCDATETIME());
""";
  await WriteAsync(sql,key,expectedRevision,actor,json,null,ct);
 }
 public async Task PublishAsync(string key,int expectedRevision,string? reviewNote,string actor,CancellationToken ct=default)
 {
  // Publishing demands a non-blank note of at most 2000 characters, which also fits the @note
  // parameter size.
  if(string.IsNullOrWhiteSpace(reviewNote)||reviewNote!.Length>2000)throw new ArgumentException("Add a clinical review note of 1–2000 characters before publishing.");
  var e=await FindAsync(key,ct)??throw new WorkflowCatalogConflictException();
  // Gives an early conflict without writing; the SQL repeats the revision check, so a change that
  // lands between these steps still fails.
  if(e.DraftRevision!=expectedRevision)throw new WorkflowCatalogConflictException();
  // The stored draft is validated again because the rules may be stricter than when it was saved.
  ValidateDocument(key,e.DraftJson);
  // In a T-SQL UPDATE the right-hand sides see the old row, so both DraftRevision and
  // PublishedRevision become @expected+1 and PublishedJson gets the current draft. The revision
  // insert then reads the updated row.
  const string sql="""
UPDATE dbo.ClinicalWorkflowCatalog SET DraftRevision=DraftRevision+1,PublishedRevision=DraftRevision+1,PublishedJson=DraftJson,IsEnabled=1,
    ReviewNote=@note,UpdatedAt=SYSUTCDATETIME(),UpdatedBy=@actor
WHERE WorkflowKey=@key AND DraftRevision=@expected;
IF @@ROWCOUNT=0 THROW 51001, 'Workflow revision conflict', 1;
INSERT dbo.ClinicalWorkflowRevisions(WorkflowKey,Revision,DefinitionJson,Actor,CreatedAt,ReviewNote)
SELECT WorkflowKey,DraftRevision,DraftJson,@actor,SYSUTCDATETIME(),@note
FROM dbo.ClinicalWorkflowCatalog WHERE WorkflowKey=@key;
INSERT dbo.ClinicalWorkflowAudit(WorkflowKey,Revision,Action,Actor,CreatedAt,Note)
VALUES(@key,@expected+1,'publish',@actor,SYSUTCDATETIME(),@note);
""";
  await WriteAsync(sql,key,expectedRevision,actor,null,reviewNote,ct);
 }
 public Task SetEnabledAsync(string key,bool enabled,int expectedRevision,string actor,CancellationToken ct=default)
 {
  // Only a workflow that has been published can be enabled or disabled; a never-published key
  // fails like a revision conflict. The toggle still consumes a revision number.
  const string sql="""
UPDATE dbo.ClinicalWorkflowCatalog SET DraftRevision=DraftRevision+1,IsEnabled=@enabled,UpdatedAt=SYSUTCDATETIME(),UpdatedBy=@actor
WHERE WorkflowKey=@key AND DraftRevision=@expected AND PublishedRevision IS NOT NULL;
IF @@ROWCOUNT=0 THROW 51001, 'Workflow revision conflict', 1;
INSERT dbo.ClinicalWorkflowRevisions(WorkflowKey,Revision,DefinitionJson,Actor,CreatedAt)
SELECT WorkflowKey,DraftRevision,DraftJson,@actor,SYSUTCDATETIME()
FROM dbo.ClinicalWorkflowCatalog WHERE WorkflowKey=@key;
INSERT dbo.ClinicalWorkflowAudit(WorkflowKey,Revision,Action,Actor,CreatedAt)
VALUES(@key,@expected+1,@action,@actor,SYSUTCDATETIME());
""";
  return WriteAsync(sql,key,expectedRevision,actor,null,null,ct,enabled);
 }
 /// <summary>
 /// Runs one batch in its own connection and transaction. If the batch throws, the transaction is
 /// disposed without a commit and the database rolls it back. Error 51001 from the SQL THROW
 /// becomes WorkflowCatalogConflictException, and any other failure propagates unchanged.
 /// </summary>
 private async Task WriteAsync(string sql,string key,int expected,string actor,string? json,string? note,CancellationToken ct,bool? enabled=null)
 {
  await using var c=new SqlConnection(cs);await c.OpenAsync(ct);
  await using var tx=(SqlTransaction)await c.BeginTransactionAsync(ct);
  try
  {
   await using var q=new SqlCommand(sql,c,tx);
   q.Parameters.Add("@key",System.Data.SqlDbType.NVarChar,80).Value=key;
   q.Parameters.Add("@expected",System.Data.SqlDbType.Int).Value=expected;
   q.Parameters.Add("@actor",System.Data.SqlDbType.NVarChar,256).Value=actor;
   // @action is added on every call and only SetEnabledAsync's SQL reads it; a null enabled yields
   // "disable".
   q.Parameters.Add("@action",System.Data.SqlDbType.NVarChar,30).Value=(enabled==true?"enable":"disable");
   // A size of -1 maps to NVARCHAR(MAX).
   if(json!=null)q.Parameters.Add("@json",System.Data.SqlDbType.NVarChar,-1).Value=json;
   if(note!=null)q.Parameters.Add("@note",System.Data.SqlDbType.NVarChar,2000).Value=string.IsNullOrWhiteSpace(note)?null:note;
   if(enabled!=null)q.Parameters.Add("@enabled",System.Data.SqlDbType.Bit).Value=enabled.Value;
   await q.ExecuteNonQueryAsync(ct);await tx.CommitAsync(ct);
  }
  catch(SqlException ex) when(ex.Number==51001){throw new WorkflowCatalogConflictException();}
 }
 /// <summary>
 /// Enforces the raw length limit first so an oversized string is never deserialized. It then
 /// requires the document's key to equal the stored key exactly, and joins every validator message
 /// into one ArgumentException.
 /// </summary>
 private static void ValidateDocument(string key,string json)
 {
  if(json.Length>WorkflowCatalogValidator.MaximumJsonLength)throw new ArgumentException("Workflow definition exceeds 250 KB.");
  var d=JsonSerializer.Deserialize<WorkflowCatalogDefinition>(json,WorkflowCatalogDefinition.JsonOptions)??throw new ArgumentException("A workflow definition is required.");
  var issues=WorkflowCatalogValidator.Validate(d);
  if(!string.Equals(key,d.Key,StringComparison.Ordinal))throw new ArgumentException("The workflow key cannot change.");
  if(issues.Count>0)throw new ArgumentException(string.Join(" ",issues));
 }
 private static WorkflowCatalogEntry Read(SqlDataReader r)=>new(){Key=r.GetString(0),DraftRevision=r.GetInt32(1),DraftJson=r.GetString(2),PublishedRevision=r.IsDBNull(3)?null:r.GetInt32(3),PublishedJson=r.IsDBNull(4)?null:r.GetString(4),IsEnabled=r.GetBoolean(5),UpdatedAt=r.GetDateTime(6),UpdatedBy=r.GetString(7),ReviewNote=r.IsDBNull(8)?null:r.GetString(8)};}

/*
 * Stores game progress batches in a SQLite file and answers bounded queries over them. ImportAsync
 * checks and normalizes a batch. Then, under one semaphore and one immediate transaction, it
 * advances the per-stream sequence watermark and updates episodes, events, match summaries, one
 * sample per time bucket, minute and hour rollups and the latest snapshot. It then trims the
 * host/game scope to its quotas and commits only if the size budget and admission check still
 * pass. Reads take the same semaphore and filter by branch, host, game and retention cutoffs
 * derived from the storage policy. Open builds or upgrades the schema once per instance and caps
 * the page count from the byte budget.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace GizmoV3.Plugin.FenmeNo.Services.GameProgressLab;

/// <summary>
/// Each public method waits on _gate before opening a connection, so this instance works on the
/// file from one call at a time. Connections are opened per call and disposed with it.
/// </summary>
public sealed class GameProgressStore:IDisposable{
 /// <summary>
 /// _initialized is set only after schema setup has committed, so a failed setup is retried by the
 /// next Open. It is only read and written while _gate is held.
 /// </summary>
 private readonly string _path; private readonly TimeProvider _time; private readonly SemaphoreSlim _gate=new(1,1); private bool _initialized;
 /// <summary>
 /// Every stored match starts with all twelve keys. ReadMatchesAsync aggregates exactly this set,
 /// so a key added here appears in both places.
 /// </summary>
 public static readonly IReadOnlyList<string>CoreMatchStatKeys=["kills","deaths","assists","headshotKills","damage","lastHits","denies","level","killStreakMax","rampages","ultraKills","mvps"];
 /// <summary>
 /// Filter values for results and completeness are compared ordinally, so case must match exactly.
 /// </summary>
 private static readonly HashSet<string>MatchResultValues=new(StringComparer.Ordinal){"win","loss","draw","unknown"},MatchCompletenessValues=new(StringComparer.Ordinal){"partial","observed_from_start"};
 /// <summary>
 /// The anchors \A and \z make the whole value match: 1 to 96 characters drawn from letters,
 /// digits, underscore, dot and hyphen.
 /// </summary>
 private static readonly Regex MatchFilterIdentifier=new(@"\A[A-Za-z0-9_.-]{1,96}\z",RegexOptions.CultureInvariant);
 /// <summary>
 /// DetachJson drops default-valued members when an incoming batch is serialized again, so the size
 /// checked against GameProgressRules.MaxBytes is that of the compact form.
 /// </summary>
 private static readonly JsonSerializerOptions Json=GameProgressRules.Json,DetachJson=new(Json){DefaultIgnoreCondition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault};
 /// <summary>
 /// MatchRound holds the per-round CS2 headshot and damage values. MatchStorage stores them next to
 /// the visible match. Round keys are RoundEpoch*256+round, and RoundLimitReached stays true once
 /// set.
 /// </summary>
 private sealed record MatchRound(double?Headshots,double?Damage);
 private sealed record MatchStorage(GameProgressMatch View,Dictionary<int,MatchRound>Rounds,int RoundEpoch=0,int?LastRound=null,bool RoundLimitReached=false);
 /// <summary>
 /// One row per participant epoch of a match observation within a stream. The scope_time index
 /// matches the newest-first order in ReadMatchesAsync, and the expiry index serves CleanupMatches.
 /// </summary>
 private static void EnsureMatchSchema(HostMetricsSqlite db){
  db.Execute("""
   CREATE TABLE IF NOT EXISTS gp_matches(
    branch_id INTEGER NOT NULL,host_id INTEGER NOT NULL,game TEXT NOT NULL,
    stream_id TEXT NOT NULL,observation_id TEXT NOT NULL,participant_epoch TEXT NOT NULL,
    first_at INTEGER NOT NULL,last_at INTEGER NOT NULL,last_sequence INTEGER NOT NULL,
    summary_json TEXT NOT NULL,
    PRIMARY KEY(branch_id,host_id,game,stream_id,observation_id,participant_epoch)
   ) WITHOUT ROWID
   """);
  db.Execute("CREATE INDEX IF NOT EXISTS gp_matches_scope_time ON gp_matches(branch_id,host_id,game,last_at DESC,stream_id DESC,observation_id DESC,participant_epoch DESC)");
  db.Execute("CREATE INDEX IF NOT EXISTS gp_matches_expiry ON gp_matches(last_at)");
 }
 /// <summary>
 /// A new match gets all twelve core keys, each with a null value, so every stat key is present
 /// before any metric is applied.
 /// </summary>
 private static Dictionary<string,double?>EmptyMatchStats()=>CoreMatchStatKeys.ToDictionary(k=>k,_=>(double?)null,StringComparer.Ordinal);
 /// <summary>
 /// A JSON null is turned into FormatException. During import this surfaces as the invalid status.
 /// </summary>
 private static MatchStorage DecodeMatch(string json)=>JsonSerializer.Deserialize<MatchStorage>(json,Json)??throw new FormatException("game_progress_match_storage");
  /// <summary>
  /// Merges one record's effective snapshot into the stored summary of its match. It loads the
  /// prior storage, drops records that are out of order, non-player or reopen an ended match, and
  /// merges stats field by field. It then rebuilds CS2 round totals, settles result and
  /// completeness, and upserts the row. ImportAsync calls it only for version 2 batches, inside the
  /// import transaction.
  /// </summary>
  private static void UpdateMatch(HostMetricsSqlite db,GameProgressScope scope,GameProgressBatch batch,GameProgressRecord record,GameProgressSnapshot snapshot,long now,bool gap,CancellationToken token){
  token.ThrowIfCancellationRequested();
  var observation=snapshot.MatchObservation;
  // Snapshots without a match observation, or with an unknown lifecycle, leave the match table
  // untouched.
  if(observation is null||observation.Lifecycle=="unknown")return;
  // Ids are rewritten in the hyphenated D form so that differently formatted copies of one GUID
  // address the same row. A malformed id throws FormatException, which makes the whole import
  // invalid.
  var id=Guid.Parse(observation.Id).ToString("D");
  var epoch=Guid.Parse(observation.ParticipantEpoch).ToString("D");
  var row=db.Query("SELECT summary_json FROM gp_matches WHERE branch_id=? AND host_id=? AND game=? AND stream_id=? AND observation_id=? AND participant_epoch=?",1,scope.BranchId,scope.HostId,batch.Game,batch.StreamId,id,epoch);
  var previousStorage=row.Count==0?null:DecodeMatch((string)row[0][0]);
  var previous=previousStorage?.View;
  // A Dota post-game snapshot with no hero and the menu role is still accepted as a match end when
  // all of these hold: it ends the observation, both it and the stored row are verified self, and
  // its match id equals the stored source id. In that case Apply only relabels reasons.
  var anonymousDotaEnd=snapshot.Role=="menu_or_unknown"&&snapshot.Hero is null&&snapshot.Phase=="DOTA_GAMERULES_STATE_POST_GAME"&&batch.Game=="dota2"&&observation.Lifecycle=="ended"&&observation.IdentityStatus=="verified_self"&&previous?.IdentityStatus=="verified_self"&&previous.SourceMatchId is not null&&snapshot.MatchId==previous.SourceMatchId;
  if(snapshot.Role!="player"&&!anonymousDotaEnd)return;
  // Each match advances by record sequence. A replayed or older record leaves the stored row
  // exactly as it was.
  if(previous is not null&&record.Sequence<=previous.LastSequence)return;
  // Once a match is stored as ended, a later snapshot that is not ended cannot reopen it.
  if(previous?.Lifecycle=="ended"&&observation.Lifecycle!="ended")return;
  // ended is sticky. verified needs the current record and the stored row both verified. Because
  // the row is stored as unverified after one unverified record, the match stays unverified from
  // then on.
  var ended=previous?.Lifecycle=="ended"||observation.Lifecycle=="ended";
  var verified=observation.IdentityStatus=="verified_self"&&(previous is null||previous.IdentityStatus=="verified_self");
  // The stored dictionaries are copied before changes. KnownCounts counts how many observed values
  // fed each stat, and FieldReasons explains a null or stale stat, with null meaning the value is
  // current.
  var stats=previous is null?EmptyMatchStats():new Dictionary<string,double?>(previous.Stats,StringComparer.Ordinal);
  var known=previous is null?CoreMatchStatKeys.ToDictionary(k=>k,_=>0L):new Dictionary<string,long>(previous.KnownCounts,StringComparer.Ordinal);
  var reasons=previous is null?CoreMatchStatKeys.ToDictionary(k=>k,_=>"source_unavailable"):new Dictionary<string,string?>(previous.FieldReasons,StringComparer.Ordinal);
  // A missing key keeps the stat; on a non-sparse snapshot after the end, a non-null stat is
  // tagged last_observed_before_end. A null value clears the stat to source_unavailable while the
  // match is live or new, and tags it after the end. A number replaces the stat; with maximum the
  // larger value wins, so stored level 12 against observed 11 stays 12. The known count rises by
  // one, capped at one billion.
  void Apply(string field,string source,bool maximum=false){
   if(anonymousDotaEnd){if(stats[field] is not null)reasons[field]="last_observed_before_end";return;}
   if(!snapshot.Metrics.TryGetValue(source,out var observed)){if(!record.SparseSnapshot&&ended&&stats[field] is not null)reasons[field]="last_observed_before_end";return;}
   if(observed is null){if(!ended||previous is null){stats[field]=null;reasons[field]="source_unavailable";}else if(stats[field] is not null)reasons[field]="last_observed_before_end";return;}
   stats[field]=maximum&&stats[field] is{} old?Math.Max(old,observed.Value):observed.Value;known[field]=Math.Min(1_000_000_000L,known.GetValueOrDefault(field)+1);
   reasons[field]=null;
  }
  // Kills, deaths and assists are read from metrics with the same names for every game.
  foreach(var field in new[]{"kills","deaths","assists"})Apply(field,field);
  // Dota maps heroDamage onto damage and keeps the peaks of level and kill streak. Other games
  // only read mvps here; CS2 headshots and damage come from the round totals below.
  if(batch.Game=="dota2"){
   Apply("damage","heroDamage");
   Apply("lastHits","lastHits");
   Apply("denies","denies");
   Apply("level","level",true);
   Apply("killStreakMax","killStreak",true);
  }else Apply("mvps","mvps");
  // Round state resumes from storage. When LastRound is absent but rounds exist, it is recovered
  // from the highest key modulo 256: key 515 gives round 3.
  var rounds=previousStorage is null?new Dictionary<int,MatchRound>():new Dictionary<int,MatchRound>(previousStorage.Rounds);
  var roundEpoch=previousStorage?.RoundEpoch??0;
  int?lastRound=previousStorage?.LastRound??(rounds.Count==0?null:(int?)(rounds.Keys.Max()%256));
  var roundLimit=previousStorage?.RoundLimitReached??false;
  // Only these modes are treated as having usable per-round counters. Other modes get the
  // round_semantics_unverified_for_mode reason.
  var modeEligible=snapshot.GameMode is "competitive" or "casual" or "scrimcomp2v2" or "scrimcomp5v5";
  // When the snapshot cannot add a round, round-based stats are cleared only if the mode is not
  // eligible or no round has been collected. Otherwise the earlier totals stand. The reason checks
  // mode first, then identity, then context.
  if(batch.Game=="cs2"){
   // A round is counted only when all of these hold: the observation is verified self, the context
   // is candidate_builtin, accounting is not excluded, the phase is live or gameover, the mode is
   // eligible, and the round metric is a whole number from 0 to 255.
   if(verified&&snapshot.Context=="candidate_builtin"&&snapshot.AccountingStatus!="excluded"&&snapshot.Phase is "live" or "gameover"&&modeEligible&&snapshot.Metrics.TryGetValue("round",out var roundValue)&&roundValue is{}roundNumber&&roundNumber==Math.Truncate(roundNumber)&&roundNumber>=0&&roundNumber<=255){
    var roundInt=(int)roundNumber;
    // A round number lower than the last one starts a new epoch. With epoch 0, round 3 after round
    // 15 becomes key 256+3 in epoch 1. The epoch stops at 8,000,000, which keeps epoch*256+255
    // inside int range, and the limit flag is set instead.
    if(lastRound is {} before&&roundInt<before){if(roundEpoch<8_000_000)roundEpoch++;else roundLimit=true;}
    lastRound=roundInt;
    var key=checked(roundEpoch*256+roundInt);
    if(!roundLimit){
     // At most 128 distinct round keys are kept; updating a key already present is allowed even at
     // that size. Within a round, each value keeps its maximum across snapshots, and a missing or
     // null metric leaves the stored value.
     if(rounds.Count<128||rounds.ContainsKey(key))rounds[key]=new(MaxMetric(snapshot,"roundHeadshotKills",rounds.TryGetValue(key,out var current)?current.Headshots:null),MaxMetric(snapshot,"roundDamage",current?.Damage));else roundLimit=true;
    }else roundLimit=true;
    // Headshots and damage become the sum over rounds that have a value. Rounds with damage 80,
    // null and 120 give 200 with a known count of 2. Once the limit flag is set, both stats are
    // null and tagged round_coverage_limit.
    foreach(var field in new[]{"headshotKills","damage"}){
     var values=rounds.Values.Select(r=>field=="damage"?r.Damage:r.Headshots).Where(v=>v is not null).Select(v=>v!.Value).ToArray();
     stats[field]=values.Length==0||roundLimit?null:values.Sum();
     known[field]=values.LongLength;
     reasons[field]=roundLimit?"round_coverage_limit":values.Length==0?"source_unavailable":"observed_round_totals_partial";
    }
   }else if(!modeEligible||rounds.Count==0){stats["headshotKills"]=null;stats["damage"]=null;reasons["headshotKills"]=reasons["damage"]=!modeEligible?"round_semantics_unverified_for_mode":!verified?"unverified_identity":"round_context_not_eligible";}
  }
  // Rampages and ultra kills are cleared on every update, since no snapshot metric feeds them
  // here.
  stats["rampages"]=stats["ultraKills"]=null;reasons["rampages"]=reasons["ultraKills"]="explicit_multikill_event_unavailable";
  // A result is taken from the observation only when it has ended, is verified and is not the
  // anonymous Dota end. Otherwise the stored result carries forward, or unknown for a new match.
  var result=previous?.Result??"unknown";var resultSource=previous?.ResultSource??"unknown";
  if(observation.Lifecycle=="ended"&&verified&&!anonymousDotaEnd){result=observation.Result;resultSource=observation.ResultSource;}
  // Any unverified record forces the result back to unknown even if one was stored before. The
  // anonymous end snapshot keeps the stored result.
  if(!verified){result="unknown";resultSource="unknown";}
  // StartObserved is fixed by the first record, and HasGap stays set once any record followed a
  // sequence gap. Completeness is observed_from_start only while the match was started, has no gap
  // and is verified.
  var start=previous?.StartObserved??observation.StartObserved;
  var hasGap=previous?.HasGap==true||gap;
  // The source match id, first received time and start flag keep their first stored values. Game
  // mode, map and hero keep the stored value only when the snapshot has none. The anonymous Dota
  // end keeps the stored context.
  var match=new GameProgressMatch{MatchObservationId=id,ParticipantEpoch=epoch,StreamId=batch.StreamId,
   SourceMatchId=previous?.SourceMatchId??snapshot.MatchId,FirstReceivedAt=previous?.FirstReceivedAt??DateTimeOffset.FromUnixTimeMilliseconds(now),
   LastReceivedAt=DateTimeOffset.FromUnixTimeMilliseconds(now),LastSequence=record.Sequence,
   Lifecycle=ended?"ended":observation.Lifecycle,Result=result,ResultSource=resultSource,IdentityStatus=verified?"verified_self":"unverified",
   Completeness=start&&!hasGap&&verified?"observed_from_start":"partial",StartObserved=start,HasGap=hasGap,
   Context=anonymousDotaEnd?previous!.Context:snapshot.Context,GameMode=snapshot.GameMode??previous?.GameMode,
   Map=snapshot.MapName??previous?.Map,Hero=snapshot.Hero??previous?.Hero,Stats=stats,KnownCounts=known,FieldReasons=reasons};
  // The upsert leaves first_at from the original insert. The round state is serialized together
  // with the view so that the next record resumes it.
  db.Execute("INSERT INTO gp_matches(branch_id,host_id,game,stream_id,observation_id,participant_epoch,first_at,last_at,last_sequence,summary_json) VALUES(?,?,?,?,?,?,?,?,?,?) ON CONFLICT(branch_id,host_id,game,stream_id,observation_id,participant_epoch) DO UPDATE SET last_at=excluded.last_at,last_sequence=excluded.last_sequence,summary_json=excluded.summary_json",scope.BranchId,scope.HostId,batch.Game,batch.StreamId,id,epoch,match.FirstReceivedAt.ToUnixTimeMilliseconds(),now,record.Sequence,JsonSerializer.Serialize(new MatchStorage(match,rounds,roundEpoch,lastRound,roundLimit),Json));}
 /// <summary>
 /// Returns the larger of the stored value and the snapshot metric; a missing or null metric
 /// returns before unchanged. Before 2 and metric 1 gives 2, and before null and metric 1 gives 1.
 /// </summary>
 private static double?MaxMetric(GameProgressSnapshot snapshot,string metric,double?before){
  if(!snapshot.Metrics.TryGetValue(metric,out var value)||value is null)return before;
  return before is null?value:Math.Max(before.Value,value.Value);
 }
 /// <summary>
 /// Removes at most 1000 expired matches per call, oldest first, so each import does bounded work.
 /// Any rest goes on later imports.
 /// </summary>
 private static void CleanupMatches(HostMetricsSqlite db,long cutoff)=>db.Execute("DELETE FROM gp_matches WHERE (branch_id,host_id,game,stream_id,observation_id,participant_epoch) IN (SELECT branch_id,host_id,game,stream_id,observation_id,participant_epoch FROM gp_matches WHERE last_at<? ORDER BY last_at LIMIT 1000)",cutoff);
 /// <summary>
 /// When the scope holds more matches than the quota, the oldest by last activity are deleted, with
 /// ties broken by ids, up to 1000 per call. A quota of 500 with 503 rows deletes 3.
 /// </summary>
 private void TrimMatches(HostMetricsSqlite db,GameProgressScope scope,string game){var count=db.Scalar("SELECT COUNT(*) FROM gp_matches WHERE branch_id=? AND host_id=? AND game=?",scope.BranchId,scope.HostId,game);if(count>Policy.MaximumMatchesPerHostGame)db.Execute("DELETE FROM gp_matches WHERE (branch_id,host_id,game,stream_id,observation_id,participant_epoch) IN (SELECT branch_id,host_id,game,stream_id,observation_id,participant_epoch FROM gp_matches WHERE branch_id=? AND host_id=? AND game=? ORDER BY last_at,stream_id,observation_id,participant_epoch LIMIT ?)",scope.BranchId,scope.HostId,game,Math.Min(1_000L,count-Policy.MaximumMatchesPerHostGame));}
 /// <summary>
 /// The range must run forward, span at most 31 days, start after the Unix epoch and end no more
 /// than a minute past now. limit must be 1 to 200. All matches in the range and inside summary
 /// retention are loaded newest first; one row past the quota is fetched, so an overfull scope
 /// raises IOException. Facets and the summary are built before the cursor and limit apply, so they
 /// stay the same from page to page. A missing file yields empty results.
 /// </summary>
 public async Task<GameProgressMatches>ReadMatchesAsync(GameProgressScope scope,string game,DateTimeOffset fromUtc,DateTimeOffset toUtc,GameProgressMatchFilter filter=null!,int limit=100,string?cursor=null,CancellationToken cancellationToken=default){Scope(scope,game);if(fromUtc>=toUtc||toUtc-fromUtc>TimeSpan.FromDays(31)||fromUtc.ToUnixTimeMilliseconds()<=0||toUtc>_time.GetUtcNow().AddMinutes(1)||limit is<1 or>200)throw new ArgumentException("Invalid match range");filter??=new GameProgressMatchFilter();ValidateMatchFilter(filter);var before=DecodeMatchCursor(cursor);await _gate.WaitAsync(cancellationToken);try{List<GameProgressMatch>all=[];if(File.Exists(_path))using(var db=Open(cancellationToken)){var earliest=Math.Max(fromUtc.ToUnixTimeMilliseconds(),Now-Policy.SummaryRetentionDays*86400000L);all=db.Query("SELECT summary_json FROM gp_matches WHERE branch_id=? AND host_id=? AND game=? AND last_at>=? AND last_at<=? ORDER BY last_at DESC,stream_id DESC,observation_id DESC,participant_epoch DESC LIMIT ?",1,r=>DecodeMatch((string)r[0]).View,cancellationToken,scope.BranchId,scope.HostId,game,earliest,toUtc.ToUnixTimeMilliseconds(),Policy.MaximumMatchesPerHostGame+1);if(all.Count>Policy.MaximumMatchesPerHostGame)throw new IOException("Match quota is inconsistent");}
  // Each facet lists distinct values in ordinal order, capped at 200 entries. Null is shown as
  // __unknown__, the same token MatchFilterMatches uses, so that facet value selects those
  // matches.
  string[] Distinct(Func<GameProgressMatch,string?>select)=>all.Select(m=>select(m)??"__unknown__").Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).Take(200).ToArray();var facets=new GameProgressMatchFacets(Distinct(m=>m.GameMode),Distinct(m=>m.Map),Distinct(m=>m.Hero),Distinct(m=>m.Result),Distinct(m=>m.Completeness),Distinct(m=>m.StreamId),Distinct(m=>m.Lifecycle));
  // A null or empty filter list accepts every match, and StreamId, when given, must match exactly.
  var filtered=all.Where(m=>MatchFilterMatches(filter.Modes,m.GameMode)&&MatchFilterMatches(filter.Maps,m.Map)&&MatchFilterMatches(filter.Heroes,m.Hero)&&MatchFilterMatches(filter.Results,m.Result)&&MatchFilterMatches(filter.Completeness,m.Completeness)&&MatchFilterMatches(filter.Lifecycles,m.Lifecycle)&&(filter.StreamId is null||m.StreamId==filter.StreamId)).ToList();
  // For each stat, only non-null values count. Three matches with kills 3, 5 and null give sum 8,
  // max 5, known 2 and missing 1. Level and killStreakMax are peaks, so only their maximum is
  // reported and their sum stays null.
  var statAggregates=CoreMatchStatKeys.ToDictionary(key=>key,key=>{var values=filtered.Select(m=>m.Stats.GetValueOrDefault(key)).Where(v=>v is not null).Select(v=>v!.Value).ToArray();var peak=key is "level" or "killStreakMax";
    return new GameProgressMatchStatAggregate(values.Length==0||peak?null:values.Sum(),values.Length==0?null:values.Max(),values.Length,filtered.Count-values.Length);},StringComparer.Ordinal);
  // Win, loss, draw and unknown counts cover ended matches only. The total and partial counts
  // cover every filtered match.
  var ended=filtered.Where(m=>m.Lifecycle=="ended").ToList();
  var summary=new GameProgressMatchSummary(filtered.Count,ended.Count,ended.Count(m=>m.Result=="win"),ended.Count(m=>m.Result=="loss"),ended.Count(m=>m.Result=="draw"),ended.Count(m=>m.Result=="unknown"),filtered.Count(m=>m.Completeness=="partial"),statAggregates);
  // The cursor keeps only matches that sort strictly after the last one returned.
  if(before is not null)filtered=filtered.Where(m=>MatchComesBefore(m,before.Value)).ToList();
  // A match that has not ended is flagged stale when nothing has arrived for over two minutes.
  // This is computed at read time and not stored.
  var matches=filtered.Take(limit).Select(m=>m with{Stale=m.Lifecycle!="ended"&&_time.GetUtcNow()-m.LastReceivedAt>TimeSpan.FromMinutes(2)}).ToList();
  // A next cursor is issued only while more matches remain than the limit. It encodes the last
  // returned match.
  return new GameProgressMatches(matches,summary,facets,filtered.Count>limit&&matches.Count>0?EncodeMatchCursor(matches[^1]):null,fromUtc,toUtc);}finally{_gate.Release();}}
/// <summary>
/// Each list holds at most 16 distinct, non-null identifiers that match MatchFilterIdentifier.
/// Results, completeness and lifecycles must also come from their fixed sets, and a stream id must
/// be a GUID in D form. Any breach throws ArgumentException.
/// </summary>
private static void ValidateMatchFilter(GameProgressMatchFilter filter){
 foreach(var values in new[]{filter.Modes,filter.Maps,filter.Heroes,filter.Results,filter.Completeness,filter.Lifecycles})
  if(values is not null&&(values.Length>16||values.Distinct(StringComparer.Ordinal).Count()!=values.Length||values.Any(v=>v is null||!MatchFilterIdentifier.IsMatch(v))))
   throw new ArgumentException("Invalid match filters");
 if(filter.Results?.Any(v=>!MatchResultValues.Contains(v))==true||filter.Completeness?.Any(v=>!MatchCompletenessValues.Contains(v))==true||filter.Lifecycles?.Any(v=>v is not("playing"or"ended"or"unknown"))==true||(filter.StreamId is not null&&!Guid.TryParseExact(filter.StreamId,"D",out _)))
  throw new ArgumentException("Invalid match filters");
}
/// <summary>
/// A null or empty list accepts any value. A null value is matched as __unknown__, the same token
/// the facets show.
/// </summary>
internal static bool MatchFilterMatches(string[]? values,string? value)=>values is not {Length:>0}||values.Contains(value??"__unknown__",StringComparer.Ordinal);
/// <summary>
/// Encodes time:stream:observation:epoch as base64url without padding, so the cursor can be used in
/// a query string.
/// </summary>
private static string EncodeMatchCursor(GameProgressMatch match)=>Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(match.LastReceivedAt.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture)+':'+match.StreamId+':'+match.MatchObservationId+':'+match.ParticipantEpoch)).TrimEnd('=').Replace('+','-').Replace('/','_');
/// <summary>
/// Reverses EncodeMatchCursor. It restores the base64 alphabet and padding, so a 10-character
/// cursor is padded to 12. It requires a positive decimal time and three GUIDs, and returns the
/// GUIDs in D form. Any format error becomes ArgumentException.
/// </summary>
private static (long Time,string Stream,string Observation,string Epoch)?DecodeMatchCursor(string? cursor){
 if(cursor is null)return null;
 try{if(cursor.Length>300)throw new FormatException();var normalized=cursor.Replace('-','+').Replace('_','/');normalized=normalized.PadRight((normalized.Length+3)/4*4,'=');var parts=System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(normalized)).Split(':');if(parts.Length!=4||!long.TryParse(parts[0],NumberStyles.None,CultureInfo.InvariantCulture,out var time)||time<=0||parts.Skip(1).Any(v=>!Guid.TryParseExact(v,"D",out _)))throw new FormatException();return(time,Guid.Parse(parts[1]).ToString("D"),Guid.Parse(parts[2]).ToString("D"),Guid.Parse(parts[3]).ToString("D"));}catch(FormatException){throw new ArgumentException("Invalid match cursor");}
}
/// <summary>
/// Mirrors the SQL order: last_at descending, then stream, observation and epoch descending. A
/// match comes after the cursor when its time is earlier, or when times are equal and its first
/// differing id is ordinally smaller.
/// </summary>
private static bool MatchComesBefore(GameProgressMatch m,(long Time,string Stream,string Observation,string Epoch)c){var t=m.LastReceivedAt.ToUnixTimeMilliseconds();if(t!=c.Time)return t<c.Time;var s=string.CompareOrdinal(m.StreamId,c.Stream);if(s!=0)return s<0;var observation=string.CompareOrdinal(m.MatchObservationId,c.Observation);return observation!=0?observation<0:string.CompareOrdinal(m.ParticipantEpoch,c.Epoch)<0;}
 /// <summary>
 /// Adds the compact metrics, gap and mixed columns to an older gp_samples table when they are
 /// missing. It then creates the rollups, a per-period row counter kept by triggers, and rollup
 /// parts, where kind 0 holds one entry per sample bucket and kind 1 one per minute.
 /// </summary>
 private static void EnsureRollupSchema(HostMetricsSqlite db){
  var columns=db.Query("PRAGMA table_info(gp_samples)",2).Select(r=>(string)r[1]).ToHashSet(StringComparer.Ordinal);
  if(!columns.Contains("metrics_json"))db.Execute("ALTER TABLE gp_samples ADD COLUMN metrics_json TEXT");
  if(!columns.Contains("has_gap"))db.Execute("ALTER TABLE gp_samples ADD COLUMN has_gap INTEGER NOT NULL DEFAULT 0");
  if(!columns.Contains("mixed_episodes"))db.Execute("ALTER TABLE gp_samples ADD COLUMN mixed_episodes INTEGER NOT NULL DEFAULT 0");
  db.Execute("CREATE TABLE IF NOT EXISTS gp_rollups(branch_id INTEGER NOT NULL,host_id INTEGER NOT NULL,game TEXT NOT NULL,period INTEGER NOT NULL CHECK(period IN (60,3600)),bucket INTEGER NOT NULL,first_at INTEGER NOT NULL,last_at INTEGER NOT NULL,data_json TEXT NOT NULL,PRIMARY KEY(branch_id,host_id,game,period,bucket)) WITHOUT ROWID");
  db.Execute("CREATE INDEX IF NOT EXISTS gp_rollups_expiry ON gp_rollups(bucket,period)");
  db.Execute("CREATE TABLE IF NOT EXISTS gp_rollup_usage(branch_id INTEGER NOT NULL,host_id INTEGER NOT NULL,game TEXT NOT NULL,period INTEGER NOT NULL,rows_count INTEGER NOT NULL DEFAULT 0,PRIMARY KEY(branch_id,host_id,game,period)) WITHOUT ROWID");
  // The triggers keep gp_rollup_usage in step with inserts and deletes, so TrimScopeRollups reads
  // a count instead of counting rows. An upsert that only updates fires no insert trigger, so
  // rewriting a bucket does not change the count.
  db.Execute("CREATE TRIGGER IF NOT EXISTS gp_rollups_usage_insert AFTER INSERT ON gp_rollups BEGIN INSERT INTO gp_rollup_usage(branch_id,host_id,game,period,rows_count) VALUES(NEW.branch_id,NEW.host_id,NEW.game,NEW.period,1) ON CONFLICT(branch_id,host_id,game,period) DO UPDATE SET rows_count=rows_count+1; END");
  db.Execute("CREATE TRIGGER IF NOT EXISTS gp_rollups_usage_delete AFTER DELETE ON gp_rollups BEGIN UPDATE gp_rollup_usage SET rows_count=MAX(0,rows_count-1) WHERE branch_id=OLD.branch_id AND host_id=OLD.host_id AND game=OLD.game AND period=OLD.period; END");
  db.Execute("CREATE TABLE IF NOT EXISTS gp_rollup_parts(branch_id INTEGER NOT NULL,host_id INTEGER NOT NULL,game TEXT NOT NULL,kind INTEGER NOT NULL CHECK(kind IN (0,1)),bucket INTEGER NOT NULL,at INTEGER NOT NULL,data_json TEXT NOT NULL,PRIMARY KEY(branch_id,host_id,game,kind,bucket)) WITHOUT ROWID");
  db.Execute("CREATE INDEX IF NOT EXISTS gp_rollup_parts_expiry ON gp_rollup_parts(at,kind)");
  // This index serves ValidateRollupClock, which looks up the newest last_at in gp_streams.
  db.Execute("CREATE INDEX IF NOT EXISTS gp_streams_scope_received ON gp_streams(branch_id,host_id,game,last_at DESC)");
 }
 /// <summary>
 /// Uses the compact metrics_json column when present. Rows written before that column existed are
 /// read by parsing the full snapshot.
 /// </summary>
 private static Dictionary<string,double?>SampleMetrics(object compact,object legacy)=>compact is string json?JsonSerializer.Deserialize<Dictionary<string,double?>>(json,Json)??[]:Snapshot(legacy).Metrics;
 /// <summary>
 /// Known counts the non-null values, and Sum, Min and Max cover only those. Last is the value in
 /// the newest merged sample, or null when that sample lacked it.
 /// </summary>
 private sealed class RollupMetric{public long Known{get;set;}public double Sum{get;set;}public double?Min{get;set;}public double?Max{get;set;}public double?Last{get;set;}}
 /// <summary>
 /// FirstAt starts at long.MaxValue so the first Touch replaces it. Stream and Segment follow the
 /// newest data, Mixed turns true once data from another stream or segment is merged, and Gap stays
 /// set once set.
 /// </summary>
 private sealed class RollupData{public long Samples{get;set;}public long FirstAt{get;set;}=long.MaxValue;public long LastAt{get;set;}public long ObservedAt{get;set;}public string Stream{get;set;}="";public string Segment{get;set;}="";public Dictionary<string,RollupMetric>Metrics{get;set;}=new(StringComparer.Ordinal);public Dictionary<string,double>Deltas{get;set;}=new(StringComparer.Ordinal);public bool Gap{get;set;}public bool Mixed{get;set;}}
 /// <summary>
 /// Returns null when the bucket has no stored rollup. A stored JSON null throws IOException.
 /// </summary>
 private static RollupData?LoadRollup(HostMetricsSqlite db,GameProgressScope scope,string game,int period,long bucket){var rows=db.Query("SELECT data_json FROM gp_rollups WHERE branch_id=? AND host_id=? AND game=? AND period=? AND bucket=?",1,scope.BranchId,scope.HostId,game,period,bucket);return rows.Count==0?null:JsonSerializer.Deserialize<RollupData>((string)rows[0][0],Json)??throw new IOException("Invalid game progress rollup");}
 /// <summary>
 /// Returns, for the sample part of one bucket, its time, stream and segment. ImportAsync uses them
 /// to tell whether the bucket already held other data and when it was written.
 /// </summary>
 private static List<object[]>ReadRollupInput(HostMetricsSqlite db,GameProgressScope scope,string game,long bucket)=>db.Query("SELECT at,data_json FROM gp_rollup_parts WHERE branch_id=? AND host_id=? AND game=? AND kind=0 AND bucket=?",2,scope.BranchId,scope.HostId,game,bucket).Select(row=>{var data=JsonSerializer.Deserialize<RollupData>((string)row[1],Json)??throw new IOException("Invalid game progress rollup input");return new object[]{row[0],data.Stream,data.Segment};}).ToList();
 /// <summary>
 /// A part with no samples and no deltas is deleted instead of stored. The at column takes the
 /// part's newest time, which cleanup and the minute rebuild select on.
 /// </summary>
 private static void SavePart(HostMetricsSqlite db,GameProgressScope scope,string game,int kind,long bucket,RollupData data){if(data.Samples==0&&data.Deltas.Count==0){db.Execute("DELETE FROM gp_rollup_parts WHERE branch_id=? AND host_id=? AND game=? AND kind=? AND bucket=?",scope.BranchId,scope.HostId,game,kind,bucket);return;}db.Execute("INSERT INTO gp_rollup_parts(branch_id,host_id,game,kind,bucket,at,data_json) VALUES(?,?,?,?,?,?,?) ON CONFLICT(branch_id,host_id,game,kind,bucket) DO UPDATE SET at=excluded.at,data_json=excluded.data_json",scope.BranchId,scope.HostId,game,kind,bucket,data.LastAt,JsonSerializer.Serialize(data,Json));}
 /// <summary>
 /// Only data at least as new as the target updates LastAt, ObservedAt, stream and segment. Mixed
 /// is set when the target already held data (LastAt above zero) from a different stream or
 /// segment.
 /// </summary>
 private static void Touch(RollupData target,long first,long last,long observed,string stream,string segment,bool gap,bool mixed){if(target.LastAt>0&&(target.Stream!=stream||target.Segment!=segment))target.Mixed=true;target.Mixed|=mixed;target.Gap|=gap;target.FirstAt=Math.Min(target.FirstAt,first);if(last>=target.LastAt){target.LastAt=last;target.ObservedAt=observed;target.Stream=stream;target.Segment=segment;}}
 /// <summary>
 /// Every Last is cleared first, so a metric absent from this sample does not keep an older last
 /// value. Metrics {kills:3, deaths:null} add 1 to Known and 3 to Sum for kills, and set deaths'
 /// Last to null while its Known stays the same.
 /// </summary>
 private static void AddSample(RollupData target,Dictionary<string,double?>metrics,long at,long observed,string stream,string segment,bool gap,bool mixed){target.Samples++;foreach(var metric in target.Metrics.Values)metric.Last=null;foreach(var(field,raw)in metrics){if(!target.Metrics.TryGetValue(field,out var aggregate))target.Metrics[field]=aggregate=new();aggregate.Last=raw;if(raw is double value){aggregate.Known++;aggregate.Sum+=value;aggregate.Min=aggregate.Min is{}low?Math.Min(low,value):value;aggregate.Max=aggregate.Max is{}high?Math.Max(high,value):value;}}Touch(target,at,at,observed,stream,segment,gap,mixed);}
 /// <summary>
 /// Adds counts, sums and deltas (deltas capped at 1e15) and widens Min and Max. Last is taken from
 /// the source only when it is at least as new, after clearing every target Last as AddSample does.
 /// Empty sources are skipped so they leave times untouched.
 /// </summary>
 private static void MergeRollup(RollupData target,RollupData source){if(source.Samples==0&&source.Deltas.Count==0)return;var latest=source.LastAt>=target.LastAt;target.Samples+=source.Samples;if(latest)foreach(var metric in target.Metrics.Values)metric.Last=null;foreach(var(field,metric)in source.Metrics){if(!target.Metrics.TryGetValue(field,out var aggregate))target.Metrics[field]=aggregate=new();aggregate.Known+=metric.Known;aggregate.Sum+=metric.Sum;if(metric.Min is{}min)aggregate.Min=aggregate.Min is{} old?Math.Min(old,min):min;if(metric.Max is{}max)aggregate.Max=aggregate.Max is{} old?Math.Max(old,max):max;if(latest)aggregate.Last=metric.Last;}foreach(var(field,value)in source.Deltas)target.Deltas[field]=Math.Min(1e15,target.Deltas.GetValueOrDefault(field)+value);Touch(target,source.FirstAt,source.LastAt,source.ObservedAt,source.Stream,source.Segment,source.Gap,source.Mixed);}
 /// <summary>
 /// Empty data deletes the row. Otherwise JSON over 65536 characters throws IOException, and
 /// ImportAsync reports that as storage_error because the message does not contain full.
 /// </summary>
 private static void SaveRollup(HostMetricsSqlite db,GameProgressScope scope,string game,int period,long bucket,RollupData data){if(data.Samples==0&&data.Deltas.Count==0){db.Execute("DELETE FROM gp_rollups WHERE branch_id=? AND host_id=? AND game=? AND period=? AND bucket=?",scope.BranchId,scope.HostId,game,period,bucket);return;}
  var encoded=JsonSerializer.Serialize(data,Json);if(encoded.Length>65536)throw new IOException("Game progress rollup exceeds bounded storage");
  db.Execute("INSERT INTO gp_rollups(branch_id,host_id,game,period,bucket,first_at,last_at,data_json) VALUES(?,?,?,?,?,?,?,?) ON CONFLICT(branch_id,host_id,game,period,bucket) DO UPDATE SET first_at=excluded.first_at,last_at=excluded.last_at,data_json=excluded.data_json",scope.BranchId,scope.HostId,game,period,bucket,data.FirstAt,data.LastAt,encoded);}
 /// <summary>
 /// Fails the import when the receive time is more than five minutes behind the newest stream
 /// activity in the whole file. The minute and hour rebuilds read parts by time and rely on them
 /// still being kept.
 /// </summary>
 private static void ValidateRollupClock(HostMetricsSqlite db,long now,CancellationToken ct){
  var newest=db.Query("SELECT last_at FROM gp_streams ORDER BY last_at DESC LIMIT 1",1,row=>Convert.ToInt64(row[0]),ct);
  if(newest.Count>0&&now<newest[0]-300000L)throw new IOException("Game progress received clock moved behind bounded rebuild window");
 }
 /// <summary>
 /// Rebuilds the sample part of the current bucket from the row just written to gp_samples. Each
 /// affected minute is then rebuilt from its sample parts plus kept counter deltas, and each
 /// affected hour from its minute parts. When the bucket was last written in another minute, that
 /// minute is rebuilt too, because its part was just replaced.
 /// </summary>
 private void UpdateRollups(HostMetricsSqlite db,GameProgressScope scope,string game,long now,long?replacedAt,long observed,string stream,string segment,IReadOnlyDictionary<string,double>deltas,bool gap,bool mixed,CancellationToken ct){
  // With now 125,000 ms and SampleSeconds 15, minute is 120,000 and sampleBucket is 120,000.
  var minute=now/60000L*60000L;var sampleBucket=now/(Policy.SampleSeconds*1000L)*(Policy.SampleSeconds*1000L);
  var existing=db.Query("SELECT data_json FROM gp_rollup_parts WHERE branch_id=? AND host_id=? AND game=? AND kind=0 AND bucket=?",1,scope.BranchId,scope.HostId,game,sampleBucket);
  var old=existing.Count==0?null:JsonSerializer.Deserialize<RollupData>((string)existing[0][0],Json);
  // Index [0] relies on the sample row that ImportAsync upserted just before this call.
  var latest=db.Query("SELECT metrics_json,has_gap,mixed_episodes FROM gp_samples WHERE branch_id=? AND host_id=? AND game=? AND bucket=?",3,scope.BranchId,scope.HostId,game,sampleBucket)[0];
  var sample=new RollupData();
  // Gap and mixed flags from an earlier part of the same bucket carry over, matching the MAX
  // upsert on gp_samples.
  AddSample(sample,SampleMetrics(latest[0],null),now,observed,stream,segment,Convert.ToInt64(latest[1])!=0||old?.Gap==true,Convert.ToInt64(latest[2])!=0||old?.Mixed==true);
  SavePart(db,scope,game,0,sampleBucket,sample);
  // replacedAt is the time the bucket's part was last written. Flooring it to a minute adds that
  // minute when it differs from the current one.
  var minutes=new HashSet<long>{minute};if(replacedAt is{} previous)minutes.Add(previous/60000L*60000L);
  foreach(var target in minutes){
   ct.ThrowIfCancellationRequested();
   var persistedMinute=db.Query("SELECT data_json FROM gp_rollup_parts WHERE branch_id=? AND host_id=? AND game=? AND kind=1 AND bucket=?",1,scope.BranchId,scope.HostId,game,target);
   // The kind 1 part is preferred. When it has expired, the stored minute rollup is used instead
   // so its deltas and flags are kept.
   var oldMinute=persistedMinute.Count==0?LoadRollup(db,scope,game,60,target):JsonSerializer.Deserialize<RollupData>((string)persistedMinute[0][0],Json);
   // Only deltas and flags carry over from the old minute; metrics are recomputed from sample
   // parts. Times are restored only when deltas exist, so a minute left with no data saves as
   // empty and is deleted.
   var result=new RollupData{Deltas=oldMinute?.Deltas??new(StringComparer.Ordinal),Gap=oldMinute?.Gap==true,Mixed=oldMinute?.Mixed==true};
   if(oldMinute is not null&&result.Deltas.Count>0)Touch(result,oldMinute.FirstAt,oldMinute.LastAt,oldMinute.ObservedAt,oldMinute.Stream,oldMinute.Segment,oldMinute.Gap,oldMinute.Mixed);
   // Twelve 5-second buckets fit in a minute, and one more part can belong to a bucket that began
   // just before it. Fetching 14 rows detects anything beyond 13, which aborts the import.
   var samples=db.Query("SELECT data_json FROM gp_rollup_parts WHERE branch_id=? AND host_id=? AND game=? AND kind=0 AND at>=? AND at<? ORDER BY bucket LIMIT 14",1,r=>r,ct,scope.BranchId,scope.HostId,game,target,target+60000);
   if(samples.Count>13)throw new IOException("Game progress minute rebuild bound exceeded");
   foreach(var row in samples)MergeRollup(result,JsonSerializer.Deserialize<RollupData>((string)row[0],Json)??throw new IOException("Invalid game progress rollup input"));
   // This import's counter deltas, time and flags are applied only to the current minute. A
   // previous minute being rebuilt keeps just its stored deltas.
   if(target==minute){foreach(var(field,value)in deltas)result.Deltas[field]=Math.Min(1e15,result.Deltas.GetValueOrDefault(field)+value);Touch(result,now,now,observed,stream,segment,gap,mixed);}
   // Each minute is written both as the readable rollup and as a kind 1 part that the hour rebuild
   // reads.
   SaveRollup(db,scope,game,60,target,result);SavePart(db,scope,game,1,target,result);}
  // Each affected hour is rebuilt from at most 60 minute parts, which are kept for longer than an
  // hour.
  foreach(var hour in minutes.Select(m=>m/3600000L*3600000L).Distinct()){var result=new RollupData();db.Query("SELECT data_json FROM gp_rollup_parts WHERE branch_id=? AND host_id=? AND game=? AND kind=1 AND bucket>=? AND bucket<? ORDER BY bucket LIMIT 60",1,r=>{MergeRollup(result,JsonSerializer.Deserialize<RollupData>((string)r[0],Json)??throw new IOException("Invalid game progress rollup"));return 0;},ct,scope.BranchId,scope.HostId,game,hour,hour+3600000);SaveRollup(db,scope,game,3600,hour,result);}
 }
 /// <summary>
 /// Picks the source of a series: raw samples (0), minute rollups (60) or hour rollups (3600). It
 /// starts from the coarsest period the resolution allows and falls back to a period that has data.
 /// It then switches to any period whose retained data reaches earlier, but only while the
 /// requested start lies before what the current choice covers. If raw samples reach back 48 hours,
 /// the request starts 10 days ago and hour rollups reach 30 days, the result is 3600.
 /// </summary>
 private int SelectRollupPeriod(HostMetricsSqlite db,GameProgressScope scope,string game,DateTimeOffset from,int resolution,CancellationToken ct){
  // A resolution of 300 selects 60, and 3600 or more selects 3600.
  var selected=resolution>=3600?3600:resolution>=60?60:0;
  // The oldest raw sample inside detail retention, or null when there is none.
  var detail=db.Query<long?>("SELECT MIN(at) FROM gp_samples WHERE branch_id=? AND host_id=? AND game=? AND at>=?",1,r=>r[0] is null?null:Convert.ToInt64(r[0]),ct,scope.BranchId,scope.HostId,game,Now-Policy.DetailRetentionHours*3600000L)[0];
  // Oldest returns first_at of the earliest rollup bucket inside the given retention, or null.
  long?Oldest(int period,int days){var rows=db.Query("SELECT first_at FROM gp_rollups WHERE branch_id=? AND host_id=? AND game=? AND period=? AND bucket>=? ORDER BY bucket LIMIT 1",1,r=>Convert.ToInt64(r[0]),ct,scope.BranchId,scope.HostId,game,period,Now-days*86400000L);return rows.Count==0?null:rows[0];}
  var minute=Oldest(60,Policy.MinuteRetentionDays);var hour=Oldest(3600,Policy.HourRetentionDays);var oldest=new Dictionary<int,long?>{[0]=detail,[60]=minute,[3600]=hour};
  // When the chosen period has no data, the coarsest populated period the resolution allows is
  // used. Failing that, raw samples are tried, then minutes, then hours.
  if(oldest[selected] is null)selected=selected>=3600&&hour is not null?3600:selected>=60&&minute is not null?60:detail is not null?0:minute is not null?60:3600;
  var available=oldest[selected];
  foreach(var period in new[]{3600,60,0}){var start=oldest[period];if(start is null||available is not null&&(from.ToUnixTimeMilliseconds()>=available.Value||start.Value>=available.Value))continue;selected=period;available=start.Value;}
  return selected;
 }
 /// <summary>
 /// Merges rollups of one period into output groups that are at least as wide as the requested
 /// resolution and few enough to fit limit. Only rollups whose whole span lies in the range are
 /// read; those crossing an edge are counted in SkippedEdgeBuckets.
 /// </summary>
 private GameProgressSamples ReadRollups(HostMetricsSqlite db,GameProgressScope scope,string game,DateTimeOffset fromUtc,DateTimeOffset toUtc,int limit,string?metric,int period,int requestedResolution,CancellationToken ct){
  var retentionDays=period==60?Policy.MinuteRetentionDays:Policy.HourRetentionDays;var maximum=period==60?Policy.MaximumMinuteRollupsPerHostGame:Policy.MaximumHourRollupsPerHostGame;
  var earliest=Math.Max(fromUtc.ToUnixTimeMilliseconds(),Now-retentionDays*86400000L);var latest=toUtc.ToUnixTimeMilliseconds();
  // Both ends are floored to the period, and span counts the buckets in between, at least 1.
  var firstBucket=earliest/(period*1000L)*(period*1000L);var lastBucket=latest/(period*1000L)*(period*1000L);
  var span=Math.Max(1,(lastBucket-firstBucket)/(period*1000L)+1);
  // With period 60, a requested 90 s rounds up to 120. A span of 600 buckets with limit 100 then
  // needs 6 periods, so the resolution becomes 360 s.
  var resolution=Math.Max(period,(int)Math.Ceiling(requestedResolution/(double)period)*period);
  resolution=Math.Max(resolution,(int)Math.Ceiling((double)span/limit)*period);
  var width=resolution*1000L;
  var groups=new SortedDictionary<long,RollupData>();
  var rollupsRead=db.Query("SELECT bucket,data_json FROM gp_rollups WHERE branch_id=? AND host_id=? AND game=? AND period=? AND bucket>=? AND bucket<=? AND first_at>=? AND last_at<=? ORDER BY bucket LIMIT ?",2,row=>{
   // Buckets are grouped from firstBucket. With width 360,000 and firstBucket 0, bucket 420,000
   // falls in group 360,000.
   var source=JsonSerializer.Deserialize<RollupData>((string)row[1],Json)??throw new IOException("Invalid game progress rollup");var actual=Convert.ToInt64(row[0]);var output=(actual-firstBucket)/width*width+firstBucket;
   // The query fetches one row past the per-scope maximum so that an overfull period is detected.
   if(!groups.TryGetValue(output,out var target))groups[output]=target=new();MergeRollup(target,source);return 0;},ct,scope.BranchId,scope.HostId,game,period,firstBucket,lastBucket,earliest,latest,maximum+1).Count;
  // Exceeding the maximum, or producing more groups than limit, aborts the read with IOException.
  if(rollupsRead>maximum||groups.Count>limit)throw new IOException("Game progress graph read bound exceeded");
  // Each group reports the last value of each metric, counts of known and missing samples, min,
  // max, mean over known values and the latest value. Missing is group samples minus known. With a
  // metric filter, only that metric and its delta are returned, or no delta when none was
  // recorded.
  var samples=groups.Select(pair=>{var data=pair.Value;var fields=metric is null?data.Metrics.Keys.ToArray():[metric];var metrics=new Dictionary<string,double?>(StringComparer.Ordinal);var aggregates=new Dictionary<string,GameProgressMetricAggregate>(StringComparer.Ordinal);foreach(var field in fields){data.Metrics.TryGetValue(field,out var m);metrics[field]=m?.Last;aggregates[field]=new(m?.Known??0,data.Samples-(m?.Known??0),m?.Min,m?.Max,m is{Known:>0}?m.Sum/m.Known:null,m?.Last);}IReadOnlyDictionary<string,double>deltas=data.Deltas;if(metric is not null)deltas=data.Deltas.TryGetValue(metric,out var total)?new Dictionary<string,double>{[metric]=total}:[];return new GameProgressSample(At(data.LastAt),At(data.ObservedAt),data.Stream,data.Segment,metrics){Aggregates=aggregates,ObservedDeltas=deltas,SourceResolutionSeconds=period,BucketStart=At(pair.Key),BucketEnd=At(pair.Key+width),HasGap=data.Gap,MixedEpisodes=data.Mixed};}).ToArray();
  // The oldest retained first_at for this period, reported as the start of available history.
  var oldest=db.Query("SELECT MIN(first_at) FROM gp_rollups WHERE branch_id=? AND host_id=? AND game=? AND period=? AND bucket>=?",1,r=>r[0],ct,scope.BranchId,scope.HostId,game,period,Now-retentionDays*86400000L)[0];
  // Counts rollups inside the bucket range that begin before or end after the requested times and
  // were therefore left out.
  var skipped=checked((int)db.Query<long>("SELECT COUNT(*) FROM gp_rollups WHERE branch_id=? AND host_id=? AND game=? AND period=? AND bucket>=? AND bucket<=? AND (first_at<? OR last_at>?)",1,row=>Convert.ToInt64(row[0]),ct,scope.BranchId,scope.HostId,game,period,firstBucket,lastBucket,earliest,latest)[0]);
  return new(samples,resolution,oldest is null?null:At(oldest)){SkippedEdgeBuckets=skipped};
 }
 /// <summary>
 /// Removes minute and hour rollups older than their retention, up to 1000 per period per call,
 /// across all scopes.
 /// </summary>
 private void CleanupRollups(HostMetricsSqlite db,long now){
  foreach(var(period,days)in new[]{(60,Policy.MinuteRetentionDays),(3600,Policy.HourRetentionDays)})db.Execute("DELETE FROM gp_rollups WHERE (branch_id,host_id,game,period,bucket) IN (SELECT branch_id,host_id,game,period,bucket FROM gp_rollups WHERE period=? AND bucket<? ORDER BY bucket LIMIT 1000)",period,now-days*86400000L);
  // Sample parts are kept for 10 minutes and minute parts for 70. This is long enough to rebuild
  // the current minute and hour, and it is why ValidateRollupClock limits backwards clock moves.
  foreach(var(kind,age)in new[]{(0,10*60000L),(1,10*60000L+60*60000L)})db.Execute("DELETE FROM gp_rollup_parts WHERE (branch_id,host_id,game,kind,bucket) IN (SELECT branch_id,host_id,game,kind,bucket FROM gp_rollup_parts WHERE kind=? AND at<? ORDER BY at LIMIT 1000)",kind,now-age);
 }
 /// <summary>
 /// Per scope, at most 128 sample parts and 72 minute parts are kept. The oldest buckets go first,
 /// at most 1000 per call.
 /// </summary>
 private static void TrimRollupParts(HostMetricsSqlite db,GameProgressScope scope,string game){
  foreach(var(kind,maximum)in new[]{(0,128),(1,72)}){var count=db.Scalar("SELECT COUNT(*) FROM gp_rollup_parts WHERE branch_id=? AND host_id=? AND game=? AND kind=?",scope.BranchId,scope.HostId,game,kind);if(count<=maximum)continue;db.Execute("DELETE FROM gp_rollup_parts WHERE (branch_id,host_id,game,kind,bucket) IN (SELECT branch_id,host_id,game,kind,bucket FROM gp_rollup_parts WHERE branch_id=? AND host_id=? AND game=? AND kind=? ORDER BY bucket LIMIT ?)",scope.BranchId,scope.HostId,game,kind,Math.Min(1_000L,count-maximum));}
 }
 /// <summary>
 /// Deletes the oldest buckets across every scope and both periods. Cleanup calls it when the file
 /// nears its byte budget.
 /// </summary>
 private static void TrimOldestRollups(HostMetricsSqlite db,int limit)=>db.Execute("DELETE FROM gp_rollups WHERE (branch_id,host_id,game,period,bucket) IN (SELECT branch_id,host_id,game,period,bucket FROM gp_rollups ORDER BY bucket,period LIMIT ?)",limit);
 /// <summary>
 /// Reads the trigger-kept row counts per period and deletes the oldest buckets beyond the quota,
 /// at most 1000 per call. A quota of 100 with 130 rows deletes 30.
 /// </summary>
 private void TrimScopeRollups(HostMetricsSqlite db,GameProgressScope scope,string game){
  foreach(var row in db.Query("SELECT period,rows_count FROM gp_rollup_usage WHERE branch_id=? AND host_id=? AND game=?",2,scope.BranchId,scope.HostId,game)){var period=Convert.ToInt32(row[0]);var maximum=period==60?Policy.MaximumMinuteRollupsPerHostGame:Policy.MaximumHourRollupsPerHostGame;var extra=Convert.ToInt64(row[1])-maximum;if(extra>0)db.Execute("DELETE FROM gp_rollups WHERE (branch_id,host_id,game,period,bucket) IN (SELECT branch_id,host_id,game,period,bucket FROM gp_rollups WHERE branch_id=? AND host_id=? AND game=? AND period=? ORDER BY bucket LIMIT ?)",scope.BranchId,scope.HostId,game,period,Math.Min(1_000L,extra));}
 }
 public GameProgressStoragePolicy Policy{get;}
 public string DatabasePath=>_path;
 /// <summary>
 /// The path is made absolute once, so DatabasePath and the file-size checks all use it. Any policy
 /// value outside its stated bounds throws ArgumentException here, before any file is touched.
 /// </summary>
 public GameProgressStore(string databasePath,TimeProvider?time=null,GameProgressStoragePolicy? policy=null){_path=Path.GetFullPath(databasePath);_time=time??TimeProvider.System;Policy=policy??new();if(Policy.SampleSeconds is<5 or>300||Policy.DetailRetentionHours is<1 or>168||Policy.EventRetentionDays is<1 or>31||Policy.SummaryRetentionDays is<1 or>366||Policy.MaximumDatabaseBytes is<262_144 or>4L*1024*1024*1024||Policy.MaximumSamplesPerHostGame is<1 or>100_000||Policy.MaximumEventsPerHostGame is<1 or>100_000||Policy.MaximumEpisodesPerHostGame is<1 or>10_000||Policy.MaximumStreamsPerHostGame is<1 or>10_000||Policy.MaximumMatchesPerHostGame is<1 or>2_000||Policy.MinuteRetentionDays is<1 or>31||Policy.HourRetentionDays is<1 or>366||Policy.MaximumMinuteRollupsPerHostGame is<1 or>50_000||Policy.MaximumHourRollupsPerHostGame is<1 or>10_000)throw new ArgumentException("Invalid game progress storage policy");}
 /// <summary>
 /// Rejects a null scope, non-positive ids and a game GameProgressRules.IsGame rejects, with
 /// ArgumentException.
 /// </summary>
 private static void Scope(GameProgressScope scope,string game){if(scope is null||scope.BranchId<1||scope.HostId<1||!GameProgressRules.IsGame(game))throw new ArgumentException("Invalid game progress scope");}
 private HostMetricsSqlite Open(CancellationToken cancellationToken){
  cancellationToken.ThrowIfCancellationRequested();
  Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
  var db=new HostMetricsSqlite(_path);
  try{if(!_initialized){
    db.Execute("PRAGMA journal_mode=DELETE");
    // In SQLite, auto_vacuum changes take effect only on a database without tables or after
    // VACUUM, so existing files keep their mode.
    db.Execute("PRAGMA auto_vacuum=INCREMENTAL");
    db.Execute("BEGIN IMMEDIATE");
    try
     {
     db.Execute("CREATE TABLE IF NOT EXISTS gp_meta(version INTEGER NOT NULL)");
     if(db.Scalar("SELECT COUNT(*) FROM gp_meta")==0)db.Execute("INSERT INTO gp_meta VALUES (1)");
     var version=db.Scalar("SELECT version FROM gp_meta LIMIT 1");
     // Versions 1 to 3 are accepted, and all of them are marked 3 at the end. A higher version
     // throws instead of being overwritten.
     if(version is < 1 or > 3)throw new IOException("Unsupported game progress schema");
     db.Execute("CREATE TABLE IF NOT EXISTS gp_streams(branch_id INTEGER NOT NULL,host_id INTEGER NOT NULL,game TEXT NOT NULL,stream_id TEXT NOT NULL,last_sequence INTEGER NOT NULL,first_at INTEGER NOT NULL,last_at INTEGER NOT NULL,gap_count INTEGER NOT NULL,PRIMARY KEY(branch_id,host_id,game,stream_id)) WITHOUT ROWID");
     db.Execute("CREATE INDEX IF NOT EXISTS gp_streams_expiry ON gp_streams(last_at)");
     db.Execute("CREATE TABLE IF NOT EXISTS gp_episodes(branch_id INTEGER NOT NULL,host_id INTEGER NOT NULL,game TEXT NOT NULL,stream_id TEXT NOT NULL,segment_id TEXT NOT NULL,first_at INTEGER NOT NULL,last_at INTEGER NOT NULL,last_sequence INTEGER NOT NULL,records INTEGER NOT NULL,gap_count INTEGER NOT NULL,has_baseline INTEGER NOT NULL,snapshot_json TEXT NOT NULL,deltas_json TEXT NOT NULL,PRIMARY KEY(branch_id,host_id,game,stream_id,segment_id)) WITHOUT ROWID");
     db.Execute("CREATE INDEX IF NOT EXISTS gp_episodes_scope_time ON gp_episodes(branch_id,host_id,game,last_at DESC,stream_id DESC,segment_id DESC)");
     db.Execute("CREATE INDEX IF NOT EXISTS gp_episodes_expiry ON gp_episodes(last_at)");
     db.Execute("CREATE TABLE IF NOT EXISTS gp_samples(id INTEGER PRIMARY KEY,branch_id INTEGER NOT NULL,host_id INTEGER NOT NULL,game TEXT NOT NULL,bucket INTEGER NOT NULL,at INTEGER NOT NULL,observed_at INTEGER NOT NULL,stream_id TEXT NOT NULL,segment_id TEXT NOT NULL,snapshot_json TEXT NOT NULL,UNIQUE(branch_id,host_id,game,bucket))");
     db.Execute("CREATE INDEX IF NOT EXISTS gp_samples_scope_time ON gp_samples(branch_id,host_id,game,at,id)");
     db.Execute("CREATE INDEX IF NOT EXISTS gp_samples_expiry ON gp_samples(at)");
     db.Execute("CREATE TABLE IF NOT EXISTS gp_events(id INTEGER PRIMARY KEY,branch_id INTEGER NOT NULL,host_id INTEGER NOT NULL,game TEXT NOT NULL,stream_id TEXT NOT NULL,sequence INTEGER NOT NULL,segment_id TEXT NOT NULL,at INTEGER NOT NULL,observed_at INTEGER NOT NULL,kind TEXT NOT NULL,event_type TEXT,metric TEXT,delta REAL,UNIQUE(branch_id,host_id,game,stream_id,sequence))");
     db.Execute("CREATE INDEX IF NOT EXISTS gp_events_scope_time ON gp_events(branch_id,host_id,game,at,id)");
     db.Execute("CREATE INDEX IF NOT EXISTS gp_events_expiry ON gp_events(at)");
     db.Execute("CREATE TABLE IF NOT EXISTS gp_latest(branch_id INTEGER NOT NULL,host_id INTEGER NOT NULL,game TEXT NOT NULL,at INTEGER NOT NULL,observed_at INTEGER NOT NULL,stream_id TEXT NOT NULL,segment_id TEXT NOT NULL,sequence INTEGER NOT NULL,snapshot_json TEXT NOT NULL,has_gap INTEGER NOT NULL,PRIMARY KEY(branch_id,host_id,game)) WITHOUT ROWID");
     db.Execute("CREATE TABLE IF NOT EXISTS gp_scope_usage(branch_id INTEGER NOT NULL,host_id INTEGER NOT NULL,game TEXT NOT NULL,samples_count INTEGER NOT NULL DEFAULT 0,events_count INTEGER NOT NULL DEFAULT 0,episodes_count INTEGER NOT NULL DEFAULT 0,PRIMARY KEY(branch_id,host_id,game)) WITHOUT ROWID");
     // The insert and delete triggers keep gp_scope_usage counts per scope, which TrimScope reads
     // instead of counting rows. Deletes never push a count below zero.
     foreach(var(table,column)in new[]{("gp_samples","samples_count"),("gp_events","events_count"),("gp_episodes","episodes_count")}){db.Execute($"CREATE TRIGGER IF NOT EXISTS {table}_usage_insert AFTER INSERT ON {table} BEGIN INSERT INTO gp_scope_usage(branch_id,host_id,game,{column}) VALUES(NEW.branch_id,NEW.host_id,NEW.game,1) ON CONFLICT(branch_id,host_id,game) DO UPDATE SET {column}={column}+1; END");db.Execute($"CREATE TRIGGER IF NOT EXISTS {table}_usage_delete AFTER DELETE ON {table} BEGIN UPDATE gp_scope_usage SET {column}=MAX(0,{column}-1) WHERE branch_id=OLD.branch_id AND host_id=OLD.host_id AND game=OLD.game; END");}
     EnsureRollupSchema(db);EnsureMatchSchema(db);
     // For a version 1 file, each usage counter is zeroed and then set from a grouped count of its
     // table.
     if(version==1)foreach(var(table,column)in new[]{("gp_samples","samples_count"),("gp_events","events_count"),("gp_episodes","episodes_count")}){
      cancellationToken.ThrowIfCancellationRequested();
      db.Execute("UPDATE gp_scope_usage SET "+column+"=0");
      db.Query($"INSERT INTO gp_scope_usage(branch_id,host_id,game,{column}) SELECT branch_id,host_id,game,COUNT(*) FROM {table} GROUP BY branch_id,host_id,game ON CONFLICT(branch_id,host_id,game) DO UPDATE SET {column}=excluded.{column}",1,_=>0,cancellationToken);
     }
     // The version is set and the transaction committed before _initialized is set, so a failed
     // commit leaves setup to run again.
     cancellationToken.ThrowIfCancellationRequested();db.Execute("UPDATE gp_meta SET version=3");db.Execute("COMMIT");_initialized=true;
    }
    catch
     {
     // A failed ROLLBACK is ignored so that the original exception is the one rethrown.
     try{db.Execute("ROLLBACK");}catch{}
     throw;
    }
    }
    // The reserve is a quarter of the budget, capped at 8 MiB. A 64 MiB budget with 4096-byte
    // pages gives (64−8) MiB / 4096 = 14,336 pages, and at least 32 pages are always allowed.
    var pageSize=db.Scalar("PRAGMA page_size");
    var reserve=Math.Min(8L*1024*1024,Policy.MaximumDatabaseBytes/4);
    db.Execute("PRAGMA max_page_count="+Math.Max(32,(Policy.MaximumDatabaseBytes-reserve)/pageSize));
    // A negative cache_size is in KiB, so about 1 MiB of page cache per connection.
    // journal_size_limit=0 truncates a leftover journal file.
    db.Execute("PRAGMA synchronous=NORMAL");db.Execute("PRAGMA journal_size_limit=0");db.Execute("PRAGMA cache_size=-1024");return db;}
  catch{db.Dispose();throw;}
 }
 /// <summary>
 /// Sums the main file and any WAL, shared-memory and rollback journal files beside it. Overflow
 /// throws through checked.
 /// </summary>
 public long StoredBytes{get{long total=0;foreach(var suffix in new[]{"","-wal","-shm","-journal"}){var file=new FileInfo(_path+suffix);if(file.Exists)total=checked(total+file.Length);}return total;}}
 /// <summary>Imports and durably commits a complete batch before the caller acknowledges it.</summary>
 public async Task<GameProgressImportResult>ImportAsync(GameProgressScope scope,GameProgressBatch batch,DateTimeOffset receivedAt,Func<bool>canImport,CancellationToken cancellationToken=default){
  // Result builds a status with no counts. AdmissionAllowed treats a null delegate, a false answer
  // or a thrown exception as refusal.
  static GameProgressImportResult Result(string status)=>new(status,false,false,false,0,0);static bool AdmissionAllowed(Func<bool>canImport){try{return canImport?.Invoke()==true;}catch{return false;}}
  // Every failure is returned as a status rather than thrown. Cancellation becomes cancelled;
  // argument, format, JSON and null-reference errors become invalid. An IOException becomes
  // storage_full when its message contains full and storage_error otherwise. Access errors become
  // storage_error, and a missing platform or native library becomes storage_unavailable.
  try{
   Scope(scope,batch.Game);GameProgressRules.Validate(batch);
   // The batch is checked, serialized in compact form, size-checked and parsed back. Stream and
   // segment ids are then rewritten in D form, so everything stored comes from the parsed copy.
   var encoded=JsonSerializer.SerializeToUtf8Bytes(batch,DetachJson);
   if(encoded.Length>GameProgressRules.MaxBytes)return Result("invalid");
   batch=GameProgressRules.Parse(encoded);
   batch=batch with{StreamId=Guid.Parse(batch.StreamId).ToString("D"),Records=batch.Records.Select(r=>r with{SegmentId=Guid.Parse(r.SegmentId).ToString("D")}).ToList()};
   // A receive time at or before the Unix epoch is invalid, since times are stored as Unix
   // milliseconds.
   if(receivedAt.ToUnixTimeMilliseconds()<=0)return Result("invalid");
   await _gate.WaitAsync(cancellationToken);
   var locked=true;
   try{
    cancellationToken.ThrowIfCancellationRequested();
    // Admission is checked after the gate is acquired and again just before commit. A refusal at
    // either point stores nothing.
    if(!AdmissionAllowed(canImport))return Result("collection_inhibited");
    if(StoredBytes>=Policy.MaximumDatabaseBytes)return Result("storage_full");
    // An empty batch is accepted without opening the database.
    if(batch.Records.Count==0)return new("empty",true,false,false,0,0);
    using var db=Open(cancellationToken);
    var now=receivedAt.ToUnixTimeMilliseconds();
    // BEGIN IMMEDIATE takes the write lock before the watermark is read, so no other writer can
    // change it between the read and the writes.
    db.Execute("BEGIN IMMEDIATE");
    try{
     var rows=db.Query("SELECT last_sequence,gap_count FROM gp_streams WHERE branch_id=? AND host_id=? AND game=? AND stream_id=?",2,scope.BranchId,scope.HostId,batch.Game,batch.StreamId);
     // Records at or below the stream's last sequence are dropped. With watermark 10, records 9,
     // 10 and 11 leave only 11. When none remain, the batch is reported as duplicate with the
     // current watermark and nothing changes.
     var watermark=rows.Count==0?0L:Convert.ToInt64(rows[0][0]);var totalGap=rows.Count==0?0L:Convert.ToInt64(rows[0][1]);
     var records=batch.Records.Where(r=>r.Sequence>watermark).ToArray();
     if(records.Length==0){db.Execute("ROLLBACK");return new("duplicate",true,true,totalGap>0,0,watermark);}
     // Clock validation and cleanup happen inside the same transaction, and the size is checked
     // again afterwards.
     ValidateRollupClock(db,now,cancellationToken);
     Cleanup(db,now,cancellationToken);
     if(StoredBytes>=Policy.MaximumDatabaseBytes){db.Execute("ROLLBACK");return Result("storage_full");}
     // A new stream at the per-scope quota removes at most one stream past summary retention. If
     // the scope is still at the quota, the batch is refused with stream_limit.
     if(rows.Count==0&&db.Scalar("SELECT COUNT(*) FROM gp_streams WHERE branch_id=? AND host_id=? AND game=?",scope.BranchId,scope.HostId,batch.Game)>=Policy.MaximumStreamsPerHostGame){
      db.Execute("DELETE FROM gp_streams WHERE (branch_id,host_id,game,stream_id) IN (SELECT branch_id,host_id,game,stream_id FROM gp_streams WHERE branch_id=? AND host_id=? AND game=? AND last_at<? ORDER BY last_at LIMIT 1)",scope.BranchId,scope.HostId,batch.Game,now-Policy.SummaryRetentionDays*86400000L);
      if(db.Scalar("SELECT COUNT(*) FROM gp_streams WHERE branch_id=? AND host_id=? AND game=?",scope.BranchId,scope.HostId,batch.Game)>=Policy.MaximumStreamsPerHostGame){db.Execute("ROLLBACK");return Result("stream_limit");}
     }
     int imported=0;var sawGap=false;var episodeGap=false;var deltas=new Dictionary<string,double>(StringComparer.Ordinal);
     GameProgressSnapshot?last=null;
     foreach(var record in records){
      cancellationToken.ThrowIfCancellationRequested();
      // gap counts skipped sequence numbers: watermark 10 and record 14 give 3. The watermark
      // advances per record, so gaps inside a batch count too.
      var gap=Math.Max(0L,record.Sequence-watermark-1);if(gap>0){totalGap+=gap;sawGap=true;}
      var existing=db.Query("SELECT deltas_json,gap_count,has_baseline,snapshot_json,last_sequence FROM gp_episodes WHERE branch_id=? AND host_id=? AND game=? AND stream_id=? AND segment_id=?",5,scope.BranchId,scope.HostId,batch.Game,batch.StreamId,record.SegmentId);
      var effective=record.Snapshot;
      // A sparse snapshot is merged onto the stored episode snapshot only when it follows it
      // directly: no gap, and the episode's last sequence equals the watermark. Otherwise it is
      // stored as sent.
      if(record.SparseSnapshot&&gap==0&&existing.Count>0&&Convert.ToInt64(existing[0][4])==watermark)
       effective=MergeSparse(Snapshot(existing[0][3]),record.Snapshot);
      var snapshotJson=JsonSerializer.Serialize(effective,Json);
      // Match summaries are kept only for version 2 batches, and they see the merged snapshot.
      if(batch.Version==2)UpdateMatch(db,scope,batch,record,effective,now,gap>0,cancellationToken);
      last=effective;
      var current=existing.Count==0?new():JsonSerializer.Deserialize<Dictionary<string,double>>((string)existing[0][0],Json);
      var episodeDeltas=new Dictionary<string,double>(current??new(),StringComparer.Ordinal);
      // A counter record adds its delta to the episode total, capped at 1e15.
      if(record.Kind=="counter"&&record.Metric is not null&&record.Delta is{} deltaValue)episodeDeltas[record.Metric]=Math.Min(1e15,episodeDeltas.GetValueOrDefault(record.Metric)+deltaValue);
      // An episode keeps its baseline once any of its records was a baseline. A new episode that
      // starts without one counts one extra gap.
      var baseline=record.Kind=="baseline"||(existing.Count>0&&Convert.ToInt64(existing[0][2])==1);
      var episodeGaps=gap+(existing.Count==0&&!baseline?1:0);episodeGap|=episodeGaps>0;
      // Batch-wide counter deltas feed the current minute rollup in UpdateRollups.
      if(record.Kind=="counter"&&record.Metric is not null&&record.Delta is{} incrementValue)deltas[record.Metric]=Math.Min(1e15,deltas.GetValueOrDefault(record.Metric)+incrementValue);
      // On conflict, last_at never moves back, records and gap counts add up, and has_baseline
      // stays 1 once set.
      db.Execute("INSERT INTO gp_episodes(branch_id,host_id,game,stream_id,segment_id,first_at,last_at,last_sequence,records,gap_count,has_baseline,snapshot_json,deltas_json) VALUES(?,?,?,?,?,?,?,?,?,?,?,?,?) ON CONFLICT(branch_id,host_id,game,stream_id,segment_id) DO UPDATE SET last_at=MAX(last_at,excluded.last_at),last_sequence=excluded.last_sequence,records=records+1,gap_count=gap_count+excluded.gap_count,has_baseline=MAX(has_baseline,excluded.has_baseline),snapshot_json=excluded.snapshot_json,deltas_json=excluded.deltas_json",
       scope.BranchId,scope.HostId,batch.Game,batch.StreamId,record.SegmentId,now,now,record.Sequence,1,episodeGaps,baseline?1:0,snapshotJson,JsonSerializer.Serialize(episodeDeltas,Json));
      // Every record kind except sample is also logged as an event, with sequence unique per
      // stream.
      if(record.Kind!="sample")db.Execute("INSERT INTO gp_events(branch_id,host_id,game,stream_id,sequence,segment_id,at,observed_at,kind,event_type,metric,delta) VALUES(?,?,?,?,?,?,?,?,?,?,?,?)",scope.BranchId,scope.HostId,batch.Game,batch.StreamId,record.Sequence,record.SegmentId,now,record.ObservedAtUnixMs,record.Kind,record.EventType,record.Metric,record.Delta);
      watermark=record.Sequence;imported++;
     }
     // Only the last record's snapshot becomes the bucket's sample. The bucket is the receive time
     // floored to SampleSeconds.
     var lastRecord=records[^1];
     var lastJson=JsonSerializer.Serialize(last,Json);
     var bucket=now/(Policy.SampleSeconds*1000L)*(Policy.SampleSeconds*1000L);
     var previous=ReadRollupInput(db,scope,batch.Game,bucket);
     // The sample is marked as mixing episodes when the batch spans several segments, or when the
     // bucket's part came from another stream or segment.
     var overwritesSample=records.Any(r=>r.SegmentId!=lastRecord.SegmentId)||previous.Count>0&&((string)previous[0][1]!=batch.StreamId||(string)previous[0][2]!=lastRecord.SegmentId);
     // gp_samples keeps one row per bucket. Later imports replace its values, but the gap and
     // mixed flags stay set once set.
     db.Execute("INSERT INTO gp_samples(branch_id,host_id,game,bucket,at,observed_at,stream_id,segment_id,snapshot_json,metrics_json,has_gap,mixed_episodes) VALUES(?,?,?,?,?,?,?,?,?,?,?,?) ON CONFLICT(branch_id,host_id,game,bucket) DO UPDATE SET at=excluded.at,observed_at=excluded.observed_at,stream_id=excluded.stream_id,segment_id=excluded.segment_id,snapshot_json=excluded.snapshot_json,metrics_json=excluded.metrics_json,has_gap=MAX(has_gap,excluded.has_gap),mixed_episodes=MAX(mixed_episodes,excluded.mixed_episodes)",
      scope.BranchId,scope.HostId,batch.Game,bucket,now,lastRecord.ObservedAtUnixMs,batch.StreamId,lastRecord.SegmentId,lastJson,JsonSerializer.Serialize(last!.Metrics,Json),episodeGap?1:0,overwritesSample?1:0);
     // The previous part time lets UpdateRollups rebuild the minute the bucket was last written
     // in.
     UpdateRollups(db,scope,batch.Game,now,previous.Count==0?null:Convert.ToInt64(previous[0][0]),lastRecord.ObservedAtUnixMs,batch.StreamId,lastRecord.SegmentId,deltas,episodeGap,overwritesSample,cancellationToken);
     // The latest row is replaced on every import; has_gap reflects the stream's running gap
     // total.
     db.Execute("INSERT INTO gp_latest(branch_id,host_id,game,at,observed_at,stream_id,segment_id,sequence,snapshot_json,has_gap) VALUES(?,?,?,?,?,?,?,?,?,?) ON CONFLICT(branch_id,host_id,game) DO UPDATE SET at=excluded.at,observed_at=excluded.observed_at,stream_id=excluded.stream_id,segment_id=excluded.segment_id,sequence=excluded.sequence,snapshot_json=excluded.snapshot_json,has_gap=excluded.has_gap",scope.BranchId,scope.HostId,batch.Game,now,lastRecord.ObservedAtUnixMs,batch.StreamId,lastRecord.SegmentId,lastRecord.Sequence,lastJson,totalGap>0?1:0);
     // gap_count is overwritten with the running total, the stored value plus this batch's gaps,
     // while first_at keeps its first value.
     db.Execute("INSERT INTO gp_streams(branch_id,host_id,game,stream_id,last_sequence,first_at,last_at,gap_count) VALUES(?,?,?,?,?,?,?,?) ON CONFLICT(branch_id,host_id,game,stream_id) DO UPDATE SET last_sequence=excluded.last_sequence,last_at=MAX(last_at,excluded.last_at),gap_count=excluded.gap_count",scope.BranchId,scope.HostId,batch.Game,batch.StreamId,watermark,now,now,totalGap);
     // Trimming runs before the final size and admission checks. Either failure rolls back
     // everything, so no part of the batch is kept.
     TrimScope(db,scope,batch.Game);
     if(StoredBytes>=Policy.MaximumDatabaseBytes){db.Execute("ROLLBACK");return Result("storage_full");}
     cancellationToken.ThrowIfCancellationRequested();
     if(!AdmissionAllowed(canImport)){db.Execute("ROLLBACK");return Result("collection_inhibited");}
     cancellationToken.ThrowIfCancellationRequested();
     db.Execute("COMMIT");
     // Stored reports how many records were imported, the new watermark and whether this batch saw
     // a gap.
     return new("stored",true,false,sawGap,imported,watermark);
    }
    catch{try{db.Execute("ROLLBACK");}catch{}throw;}
   }finally{if(locked)_gate.Release();}
  }
  catch(OperationCanceledException){return Result("cancelled");}
  catch(Exception ex) when(ex is ArgumentException or FormatException or JsonException or NullReferenceException){return Result("invalid");}
  catch(IOException ex){return Result(ex.Message.Contains("full",StringComparison.OrdinalIgnoreCase)?"storage_full":"storage_error");}
  catch(UnauthorizedAccessException){return Result("storage_error");}
  catch(PlatformNotSupportedException){return Result("storage_unavailable");}
  catch(Exception ex) when(ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException){return Result("storage_unavailable");}
 }
 /// <summary>
 /// Current time in Unix milliseconds from the injected clock. All retention cutoffs are computed
 /// from it.
 /// </summary>
 private long Now=>_time.GetUtcNow().ToUnixTimeMilliseconds();
 /// <summary>Returns the newest stored snapshot even when the live observation is stale.</summary>
 public async Task<GameProgressLatest?>ReadLatestAsync(GameProgressScope scope,string game,CancellationToken cancellationToken=default){Scope(scope,game);await _gate.WaitAsync(cancellationToken);try{if(!File.Exists(_path))return null;using var db=Open(cancellationToken);var earliest=Now-Policy.DetailRetentionHours*3600000L;var rows=db.Query("SELECT at,observed_at,stream_id,segment_id,sequence,snapshot_json,has_gap FROM gp_latest WHERE branch_id=? AND host_id=? AND game=? AND at>=? LIMIT 1",7,row=>row,cancellationToken,scope.BranchId,scope.HostId,game,earliest);if(rows.Count==0)return null;var row=rows[0];return new(At(row[0]),At(row[1]),(string)row[2],(string)row[3],Convert.ToInt64(row[4]),Snapshot(row[5]),Convert.ToInt64(row[6])==1);}finally{_gate.Release();}}
 /// <summary>Returns a bounded time series, using one compact sample per observation bucket.</summary>
 public async Task<GameProgressSamples>ReadSamplesAsync(GameProgressScope scope,string game,DateTimeOffset fromUtc,DateTimeOffset toUtc,int limit=1000,string? metric=null,CancellationToken cancellationToken=default){
  // The range must run forward and span at most 31 days, limit must be 1 to 1000, and a metric
  // must be known for the game.
  Scope(scope,game);if(fromUtc>=toUtc||toUtc-fromUtc>TimeSpan.FromDays(31)||limit is<1 or>1_000||metric is not null&&!GameProgressCatalog.IsMetric(game,metric))throw new ArgumentException("Invalid game progress sample range");
  // A 24-hour range with limit 1000 needs 87 seconds per point, rounded up to 90 when
  // SampleSeconds is 15.
  var resolution=Math.Max(Policy.SampleSeconds,(int)Math.Ceiling((toUtc-fromUtc).TotalSeconds/limit));resolution=(int)Math.Ceiling(resolution/(double)Policy.SampleSeconds)*Policy.SampleSeconds;
  // A missing file returns an empty series instead of creating the database.
  await _gate.WaitAsync(cancellationToken);try{if(!File.Exists(_path))return new([],resolution,null);using var db=Open(cancellationToken);
   // A non-zero period reads from rollups; only period 0 reads raw samples below.
   var selected=SelectRollupPeriod(db,scope,game,fromUtc,resolution,cancellationToken);if(selected!=0)return ReadRollups(db,scope,game,fromUtc,toUtc,limit,metric,selected,resolution,cancellationToken);
   var earliest=Math.Max(fromUtc.ToUnixTimeMilliseconds(),Now-Policy.DetailRetentionHours*3600000L);var latest=toUtc.ToUnixTimeMilliseconds();
   // Raw rows are grouped by at divided by the resolution, and the highest id in each group is
   // kept. The full snapshot is fetched only for rows lacking metrics_json.
   var rows=db.Query("SELECT at,observed_at,stream_id,segment_id,metrics_json,CASE WHEN metrics_json IS NULL THEN snapshot_json ELSE NULL END,has_gap,mixed_episodes FROM gp_samples WHERE id IN (SELECT MAX(id) FROM gp_samples WHERE branch_id=? AND host_id=? AND game=? AND at>=? AND at<=? GROUP BY at/? ORDER BY at/? LIMIT ?) ORDER BY at,id LIMIT ?",8,r=>{var snapshotMetrics=SampleMetrics(r[4],r[5]);IReadOnlyDictionary<string,double?>metrics=metric is null?snapshotMetrics:new Dictionary<string,double?>{[metric]=snapshotMetrics.GetValueOrDefault(metric)};return new GameProgressSample(At(r[0]),At(r[1]),(string)r[2],(string)r[3],metrics){SourceResolutionSeconds=Policy.SampleSeconds,HasGap=Convert.ToInt64(r[6])!=0,MixedEpisodes=Convert.ToInt64(r[7])!=0};},cancellationToken,scope.BranchId,scope.HostId,game,earliest,latest,resolution*1000L,resolution*1000L,limit,limit);
   // The oldest raw sample inside detail retention, reported as the start of available history.
   var oldest=db.Query("SELECT MIN(at) FROM gp_samples WHERE branch_id=? AND host_id=? AND game=? AND at>=?",1,r=>r[0],cancellationToken,scope.BranchId,scope.HostId,game,Now-Policy.DetailRetentionHours*3600000L);
   return new(rows,resolution,oldest[0] is null?null:At(oldest[0]));}finally{_gate.Release();}}
 /// <summary>Keyset-pages stored episodes by most recent activity.</summary>
 public async Task<GameProgressEpisodes> ReadEpisodesAsync(GameProgressScope scope,string game,int limit=100,string? cursor=null,CancellationToken cancellationToken=default){
  // The limit is 1 to 200, and the scope is checked before any file access.
  Scope(scope,game);if(limit is<1 or>200)throw new ArgumentException("Invalid episode limit");
  // The cursor is decoded before the gate is taken, so a bad cursor fails without waiting.
  var before=DecodeCursor(cursor);
  await _gate.WaitAsync(cancellationToken);
  try
   {
   if(!File.Exists(_path))return new([],null);using var db=Open(cancellationToken);
   var sql="SELECT stream_id,segment_id,first_at,last_at,records,gap_count,has_baseline,snapshot_json,deltas_json FROM gp_episodes WHERE branch_id=? AND host_id=? AND game=? AND last_at>=?";
   var values=new List<object?>{scope.BranchId,scope.HostId,game,Now-Policy.SummaryRetentionDays*86400000L};
   // Matches the ORDER BY below: strictly earlier time, or the same time with a smaller stream, or
   // the same stream with a smaller segment.
   if(before is not null){sql+=" AND (last_at<? OR (last_at=? AND (stream_id<? OR (stream_id=? AND segment_id<?))))";values.AddRange([before.Value.Time,before.Value.Time,before.Value.Stream,before.Value.Stream,before.Value.Segment]);}
   // One row past the limit is fetched to learn whether another page exists, and it is removed
   // before returning.
   sql+=" ORDER BY last_at DESC,stream_id DESC,segment_id DESC LIMIT ?";values.Add(limit+1);
   var rows=db.Query(sql,9,r=>new GameProgressEpisode((string)r[0],(string)r[1],At(r[2]),At(r[3]),Convert.ToInt64(r[4]),Convert.ToInt64(r[5]),Convert.ToInt64(r[6])==1,Snapshot(r[7]),JsonSerializer.Deserialize<Dictionary<string,double>>((string)r[8],Json)??[]),cancellationToken,values.ToArray());
   var more=rows.Count>limit;if(more)rows.RemoveAt(rows.Count-1);
   // The cursor encodes the last returned episode, and none is issued on the last page.
   return new(rows,more&&rows.Count>0?EncodeCursor(rows[^1]):null);
  }finally{_gate.Release();}
 }
 /// <summary>
 /// Deletes at most 1000 expired rows per table per call. Samples and latest rows use detail
 /// retention hours, events use event retention days, and episodes, streams and matches use summary
 /// retention days. Rollups and parts follow their own cutoffs.
 /// </summary>
 private void Cleanup(HostMetricsSqlite db,long now,CancellationToken ct){
  ct.ThrowIfCancellationRequested();
  foreach(var(table,time,cutoff)in new[]{("gp_samples","at",now-Policy.DetailRetentionHours*3600000L),("gp_events","at",now-Policy.EventRetentionDays*86400000L)})db.Execute($"DELETE FROM {table} WHERE id IN (SELECT id FROM {table} WHERE {time}<? ORDER BY {time} LIMIT 1000)",cutoff);
  var expired=now-Policy.SummaryRetentionDays*86400000L;
  foreach(var table in new[]{"gp_episodes","gp_streams"}){var key=table=="gp_episodes"?"branch_id,host_id,game,stream_id,segment_id":"branch_id,host_id,game,stream_id";db.Execute($"DELETE FROM {table} WHERE ({key}) IN (SELECT {key} FROM {table} WHERE last_at<? ORDER BY last_at LIMIT 1000)",expired);}
  db.Execute("DELETE FROM gp_latest WHERE (branch_id,host_id,game) IN (SELECT branch_id,host_id,game FROM gp_latest WHERE at<? LIMIT 1000)",now-Policy.DetailRetentionHours*3600000L);
  CleanupRollups(db,now);
  CleanupMatches(db,expired);
  // When the files exceed 85% of the budget minus its reserve and fewer than 64 free pages remain,
  // the oldest 1000 samples, events and rollups go, whatever their scope. With a 64 MiB budget the
  // threshold is 47.6 MiB.
  var free=db.Scalar("PRAGMA freelist_count");var pages=db.Scalar("PRAGMA page_count");
  var reserve=Math.Min(8L*1024*1024,Policy.MaximumDatabaseBytes/4);
  if(StoredBytes>(Policy.MaximumDatabaseBytes-reserve)*85/100&&free<64){db.Execute("DELETE FROM gp_samples WHERE id IN (SELECT id FROM gp_samples ORDER BY at LIMIT 1000)");db.Execute("DELETE FROM gp_events WHERE id IN (SELECT id FROM gp_events ORDER BY at LIMIT 1000)");TrimOldestRollups(db,1_000);}
  // Reclaims up to 32 free pages per call, and only once the file has more than 64 pages.
  if(pages>64&&free>0)db.Execute("PRAGMA incremental_vacuum(32)");
 }
 /// <summary>
 /// Trims rollups, parts and matches first, then samples and events from the trigger-kept counts,
 /// then episodes. Each step deletes at most 1000 rows.
 /// </summary>
 private void TrimScope(HostMetricsSqlite db,GameProgressScope scope,string game){
  TrimScopeRollups(db,scope,game);
  TrimRollupParts(db,scope,game);
  TrimMatches(db,scope,game);
  var usage=db.Query("SELECT samples_count,events_count,episodes_count FROM gp_scope_usage WHERE branch_id=? AND host_id=? AND game=?",3,scope.BranchId,scope.HostId,game);
  // No usage row means no samples, events or episodes were ever counted for this scope.
  if(usage.Count==0)return;var index=0;
  foreach(var(table,maximum)in new[]{("gp_samples",Policy.MaximumSamplesPerHostGame),("gp_events",Policy.MaximumEventsPerHostGame)}){
   var count=Convert.ToInt64(usage[0][index++]);
   if(count<=maximum)continue;
   db.Execute($"DELETE FROM {table} WHERE id IN (SELECT id FROM {table} WHERE branch_id=? AND host_id=? AND game=? ORDER BY at,id LIMIT ?)",scope.BranchId,scope.HostId,game,Math.Min(1_000L,count-maximum));}
  var episodes=Convert.ToInt64(usage[0][2]);
  if(episodes>Policy.MaximumEpisodesPerHostGame)db.Execute("DELETE FROM gp_episodes WHERE (branch_id,host_id,game,stream_id,segment_id) IN (SELECT branch_id,host_id,game,stream_id,segment_id FROM gp_episodes WHERE branch_id=? AND host_id=? AND game=? ORDER BY last_at,stream_id,segment_id LIMIT ?)",scope.BranchId,scope.HostId,game,Math.Min(1_000L,episodes-Policy.MaximumEpisodesPerHostGame));
 }
 /// <summary>
 /// Converts a stored Unix millisecond value to DateTimeOffset, culture-invariant so the reading is
 /// the same everywhere.
 /// </summary>
 private static DateTimeOffset At(object value)=>DateTimeOffset.FromUnixTimeMilliseconds(Convert.ToInt64(value,CultureInfo.InvariantCulture));
 /// <summary>
 /// Values from the current snapshot override the previous ones per key. Keys absent from the
 /// sparse snapshot keep their previous values, and Entities always come from the previous
 /// snapshot.
 /// </summary>
 private static GameProgressSnapshot MergeSparse(GameProgressSnapshot previous,GameProgressSnapshot current){
  var metrics=new Dictionary<string,double?>(previous.Metrics,StringComparer.Ordinal);
  foreach(var(name,value)in current.Metrics)metrics[name]=value;
  var states=new Dictionary<string,string?>(previous.States,StringComparer.Ordinal);
  foreach(var(name,value)in current.States)states[name]=value;
  return current with{Metrics=metrics,States=states,Entities=previous.Entities};
 }
 /// <summary>
 /// A JSON null yields a default snapshot rather than null.
 /// </summary>
 private static GameProgressSnapshot Snapshot(object value)=>JsonSerializer.Deserialize<GameProgressSnapshot>((string)value,Json)??new();
 /// <summary>
 /// Encodes time:stream:segment as base64url without padding, in the same order used by
 /// ReadEpisodesAsync.
 /// </summary>
 private static string EncodeCursor(GameProgressEpisode episode)=>Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(episode.LastReceivedAt.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture)+':'+episode.StreamId+':'+episode.SegmentId)).TrimEnd('=').Replace('+','-').Replace('/','_');
 private static (long Time,string Stream,string Segment)?DecodeCursor(string? cursor){
  if(cursor is null)return null;
  // Accepts at most 256 characters. Padding is restored as in the match cursor, and the decoded
  // text needs a positive decimal time and two GUIDs in D form. Any format error becomes
  // ArgumentException.
  try{if(cursor.Length>256)throw new FormatException();var normalized=cursor.Replace('-','+').Replace('_','/');normalized=normalized.PadRight((normalized.Length+3)/4*4,'=');var parts=System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(normalized)).Split(':');if(parts.Length!=3||!long.TryParse(parts[0],NumberStyles.None,CultureInfo.InvariantCulture,out var time)||time<=0||!Guid.TryParseExact(parts[1],"D",out _)||!Guid.TryParseExact(parts[2],"D",out _))throw new FormatException();return(time,parts[1],parts[2]);}catch(FormatException){throw new ArgumentException("Invalid game progress cursor");}
 }
 /// <summary>
 /// Only the semaphore is held between calls; connections are disposed within each call.
 /// </summary>
 public void Dispose()=>_gate.Dispose();
}

-- name: reports.audience.host-count
-- param: branchId int
-- Hosts that are not deleted, in the host groups of one branch.
SELECT COUNT(*) AS hostCount
FROM dbo.Hosts AS h
INNER JOIN dbo.HostGroups AS g ON g.Id = h.HostGroupId
WHERE h.IsDeleted = 0
  AND g.BranchId = @branchId

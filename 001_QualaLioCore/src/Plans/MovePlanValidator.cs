using QualaLio.Core.Models;

namespace QualaLio.Core.Plans;

/// <summary>
/// Decides whether a plan may be applied.
///
/// If anything in the plan fails, <em>nothing</em> may run: a partially applied
/// move cannot be unwound.
/// </summary>
public static class MovePlanValidator
{
    /// <summary>The folder-name limit, enforced as characters rather than bytes.</summary>
    public const int MaxFolderNameLength = 63;

    /// <summary>
    /// Areas that may not be moved and may not be moved <em>into</em>:
    /// the folders that make everything else work.
    /// </summary>
    public static readonly IReadOnlySet<string> LockedAreas =
        new HashSet<string>(StringComparer.Ordinal)
        {
            "Trash",
            "CurrentOutfit",
            "MarketplaceListings",
            "MarketplaceStock",
            "MarketplaceVersion",
            "Outbox",
            "Suitcase",
        };

    /// <summary>
    /// Areas you may reorganise from, but nothing may be moved <em>into</em>.
    /// </summary>
    public static readonly IReadOnlySet<string> NoMoveIntoAreas =
        new HashSet<string>(StringComparer.Ordinal)
        {
            "LostAndFound",
            "Inbox",
        };

    /// <summary>Folder types that hold the user's own content and may be moved.</summary>
    private static readonly HashSet<string> UserFolderTypes =
        new(StringComparer.Ordinal)
        {
            "None",
            "Outfit",
        };

    /// <summary>
    /// Returns every problem found rather than stopping at the first, so one pass reports all of
    /// them; an empty list is the only result that lets the plan run.
    /// </summary>
    public static IReadOnlyList<PlanProblem> Validate(MovePlan plan, InventorySnapshot snapshot)
    {
        // ToDictionary throws on a duplicate Id, so a snapshot with a repeated folder or item
        // fails here instead of being validated.
        Dictionary<Guid, InventoryFolderRecord> originalFolders =
            snapshot.Folders.ToDictionary(f => f.Id);
        Dictionary<Guid, InventoryItemRecord> items = snapshot.Items.ToDictionary(i => i.Id);
        List<PlanProblem> problems = [];
        HashSet<Guid> moved = [];
        // Collected up front so a move can be caught inside a folder that is moved later in the
        // plan, not only earlier.
        HashSet<Guid> movedFolders = plan.Moves
            .Where(m => m.Kind == MoveKind.Folder)
            .Select(m => m.ObjectId)
            .ToHashSet();

        // Folders that the plan itself creates count as they travel through it: a
        // move into a new folder is the normal case, not an error.
        Dictionary<Guid, InventoryFolderRecord> folders = new(originalFolders);
        foreach (PlannedMove create in plan.Moves.Where(m => m.Kind == MoveKind.CreateFolder))
        {
            // TryAdd keeps the snapshot's record when a create reuses an existing Id;
            // CreateProblem then reports that clash.
            folders.TryAdd(create.ObjectId, new InventoryFolderRecord(
                create.ObjectId, create.ToFolderId, create.Name,
                "None",
                1));
        }

        // A folder created earlier in the plan is an ordinary parent from then on,
        // but only once it exists.
        HashSet<Guid> created = [];

        // The tree as the plan's accepted folder moves leave it, so two moves can't together put a
        // folder inside one of its own subfolders.
        Dictionary<Guid, InventoryFolderRecord> afterMoves = new(folders);

        // An empty plan is still a problem, so it can never pass validation by having nothing to
        // check.
        if (plan.Moves.Count == 0)
        {
            problems.Add(new PlanProblem(0, Guid.Empty, plan.Name, "The plan has no moves."));
        }

        foreach (PlannedMove move in plan.Moves)
        {
            void Problem(string message) =>
                problems.Add(new PlanProblem(move.Sequence, move.ObjectId, move.Name, message));

            // Runs before any other check, so a repeated object is reported once and its later
            // entries are not checked further.
            if (!moved.Add(move.ObjectId))
            {
                Problem("It is in this plan more than once.");
                continue;
            }

            // Creating a folder is allowed wherever new content may be placed.
            if (move.Kind == MoveKind.CreateFolder)
            {
                string? createProblem = CreateProblem(move, originalFolders, folders, created);
                if (createProblem is not null)
                {
                    Problem(createProblem);
                }

                // Marked as created even when it had a problem, so later moves into it are judged
                // on their own and not also reported as out of order.
                created.Add(move.ObjectId);
                continue;
            }

            // A target that exists only because a later step creates it would not exist yet when
            // this move runs.
            if (!originalFolders.ContainsKey(move.ToFolderId) && folders.ContainsKey(move.ToFolderId) &&
                !created.Contains(move.ToFolderId))
            {
                Problem("Its new target folder is created later in the plan.");
                continue;
            }

            // Null both for folder moves and for items missing from the snapshot; the next check
            // tells those apart.
            Guid? current = move.Kind == MoveKind.Item &&
                items.TryGetValue(move.ObjectId, out InventoryItemRecord? item)
                    ? item.ParentId
                    : null;

            if (move.Kind == MoveKind.Item && current is null)
            {
                Problem("The item is not in the snapshot.");
                continue;
            }

            if (move.Kind != MoveKind.Item)
            {
                if (!folders.TryGetValue(move.ObjectId, out InventoryFolderRecord? folder))
                {
                    Problem("The folder is not in the snapshot.");
                    continue;
                }

                // A null parent is treated as top level as well, in case the root Id in the
                // snapshot info does not match.
                if (folder.Id == snapshot.Info.RootFolderId || folder.ParentId is null)
                {
                    Problem("The top-level inventory folder can't be moved.");
                    continue;
                }

                // Only ordinary user folders and outfits may be moved directly.
                if (!UserFolderTypes.Contains(folder.PreferredType))
                {
                    Problem($"\"{folder.Name}\" is a system folder and can't be moved.");
                    continue;
                }

                // From here on, items and folders are compared with the same current parent.
                current = folder.ParentId;
            }

            // Catches a snapshot that changed after the plan was built: the recorded origin must
            // match exactly.
            if (current != move.FromFolderId)
            {
                Problem("It is no longer where the plan expects. Refresh and build the plan again.");
                continue;
            }

            if (!folders.ContainsKey(move.ToFolderId))
            {
                Problem("The target folder is not in the snapshot.");
                continue;
            }

            if (move.ToFolderId == move.FromFolderId)
            {
                Problem("It is already in that folder.");
                continue;
            }

            // Where the object is now, and where it would be afterwards.
            InventoryFolderRecord? source = FindArea(
                move.Kind == MoveKind.Folder ? move.ObjectId : move.FromFolderId, folders);
            // For folder moves the search starts at the folder itself, so moving a locked area
            // folder is refused as well as moving anything inside one.
            if (source is not null && LockedAreas.Contains(source.PreferredType))
            {
                Problem($"Nothing in \"{source.Name}\" may be moved.");
                continue;
            }

            InventoryFolderRecord? target = FindArea(move.ToFolderId, folders);
            // Unlike the source check, inbound moves are also refused into areas that only forbid
            // moving in.
            if (target is not null && (LockedAreas.Contains(target.PreferredType) ||
                NoMoveIntoAreas.Contains(target.PreferredType)))
            {
                Problem($"Nothing may be moved into \"{target.Name}\".");
                continue;
            }

            // A folder must not be moved into itself or one of its own subfolders.
            if (move.Kind == MoveKind.Folder && IsSelfOrDescendant(
                move.ToFolderId, move.ObjectId, afterMoves))
            {
                Problem("A folder can't be moved into itself or one of its own subfolders.");
                continue;
            }

            // An object inside a folder that this plan also moves would be moved twice.
            InventoryFolderRecord? movedAncestor = FindMovedAncestor(
                move.FromFolderId, movedFolders, folders);
            // No continue here: this is the last check, so the problem is recorded and the loop
            // moves on.
            if (movedAncestor is not null)
            {
                Problem($"It is inside \"{movedAncestor.Name}\", which this plan also moves. " +
                    "Remove one of the two.");
            }
            else if (move.Kind == MoveKind.Folder)
            {
                afterMoves[move.ObjectId] = afterMoves[move.ObjectId] with { ParentId = move.ToFolderId };
            }
        }

        return problems;
    }

    /// <summary>
    /// The name problem for a new folder, or <c>null</c> when it is acceptable.
    /// </summary>
    public static string? FolderNameProblem(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return "The new folder needs a name.";
        }

        // Measured after trimming, so surrounding spaces do not count toward the 63-character
        // limit.
        if (name.Trim().Length > MaxFolderNameLength)
        {
            return $"Folder names can be at most {MaxFolderNameLength} characters.";
        }

        return name.Contains('|') ? "Folder names can't contain \"|\"." : null;
    }

    private static string? CreateProblem(
        PlannedMove create,
        Dictionary<Guid, InventoryFolderRecord> snapshotFolders,
        Dictionary<Guid, InventoryFolderRecord> folders,
        HashSet<Guid> createdSoFar)
    {
        if (FolderNameProblem(create.Name) is { } nameProblem)
        {
            return nameProblem;
        }

        if (snapshotFolders.ContainsKey(create.ObjectId))
        {
            return "That folder already exists.";
        }

        // A create step has no origin, so both ends must name the parent to keep the move shape
        // consistent.
        if (create.FromFolderId != create.ToFolderId)
        {
            return "A new folder step must name the same parent twice.";
        }

        Guid parent = create.ToFolderId;
        // Same ordering rule as for moves: the parent must already exist or have been created by
        // an earlier step.
        if (!snapshotFolders.ContainsKey(parent) && !createdSoFar.Contains(parent))
        {
            return folders.ContainsKey(parent)
                ? "Its parent folder is created later in the plan."
                : "The parent folder is not in the snapshot.";
        }

        if (!CanMoveInto(parent, folders))
        {
            return "New folders can't be created there.";
        }

        // A sibling with the same name is not created a second time.
        bool taken = snapshotFolders.Values.Any(f => f.ParentId == parent &&
            string.Equals(f.Name.Trim(), create.Name.Trim(), StringComparison.OrdinalIgnoreCase));
        // Only snapshot folders are compared, so two creates with the same name under one parent
        // are not caught here.
        return taken ? $"A folder named \"{create.Name.Trim()}\" is already there; use it instead."
            : null;
    }

    /// <summary>Whether new content may be placed directly inside this folder.</summary>
    public static bool CanMoveInto(Guid folderId, IReadOnlyDictionary<Guid, InventoryFolderRecord> folders)
    {
        // False for unknown folders, and for any folder that is, or sits under, a locked or
        // no-move-into area.
        return folders.ContainsKey(folderId) && FindArea(folderId, folders) is null;
    }

    /// <summary>The folder, or the nearest ancestor of it, that names a special area.</summary>
    private static InventoryFolderRecord? FindArea(
        Guid folderId,
        IReadOnlyDictionary<Guid, InventoryFolderRecord> folders)
    {
        // The seen set stops the walk if parent links form a loop; reaching an unknown folder or
        // Guid.Empty ends it as no area.
        HashSet<Guid> seen = [];
        while (folderId != Guid.Empty && seen.Add(folderId) && folders.TryGetValue(folderId, out InventoryFolderRecord? folder))
        {
            if (LockedAreas.Contains(folder.PreferredType) ||
                NoMoveIntoAreas.Contains(folder.PreferredType))
            {
                return folder;
            }

            folderId = folder.ParentId ?? Guid.Empty;
        }

        return null;
    }

    private static InventoryFolderRecord? FindMovedAncestor(
        Guid folderId,
        HashSet<Guid> movedFolders,
        IReadOnlyDictionary<Guid, InventoryFolderRecord> folders)
    {
        HashSet<Guid> seen = [];
        while (folderId != Guid.Empty && seen.Add(folderId) && folders.TryGetValue(folderId, out InventoryFolderRecord? folder))
        {
            if (movedFolders.Contains(folderId))
            {
                return folder;
            }

            folderId = folder.ParentId ?? Guid.Empty;
        }

        return null;
    }

    private static bool IsSelfOrDescendant(
        Guid folderId,
        Guid ancestorId,
        Dictionary<Guid, InventoryFolderRecord> folders)
    {
        HashSet<Guid> seen = [];
        // Unknown folders end the walk at Guid.Empty, so a target outside the snapshot is never
        // taken for a descendant.
        while (folderId != Guid.Empty && seen.Add(folderId))
        {
            if (folderId == ancestorId)
            {
                return true;
            }

            folderId = folders.TryGetValue(folderId, out InventoryFolderRecord? folder) ? folder.ParentId ?? Guid.Empty : Guid.Empty;
        }

        return false;
    }
}

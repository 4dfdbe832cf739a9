// The main flow: plan moves by hand and by a rule, check the plan, save it approved, run it on
// the grid (here the in-memory stand-in from stubs/) and undo it. The first argument is the
// database file; without one it is AppPaths.DatabasePath.
using QualaLio.Core;
using QualaLio.Core.Models;
using QualaLio.Core.Plans;
using QualaLio.Core.Rules;
using QualaLio.Core.Storage;
using QualaLio.GridStandIn;

if (BetaPeriod.IsExpired(DateTime.UtcNow))
{
    Console.WriteLine("The beta has ended.");
    return 1;
}

if (BetaPeriod.Reminder(BetaPeriod.ExpiresUtc, DateTime.UtcNow) is { } reminder)
{
    Console.WriteLine(reminder);
}

Guid root = Guid.NewGuid(), clothes = Guid.NewGuid(), objects = Guid.NewGuid(), trash = Guid.NewGuid();
var perms = new PermissionSet(0xFFFFFFFF, 0xFFFFFFFF, 0, 0, 0xFFFFFFFF);
InventoryItemRecord Item(string name, string type, Guid parent) =>
    new(Guid.NewGuid(), parent, name, type, Guid.NewGuid(), false, Guid.NewGuid(), DateTime.UtcNow, perms);
var hat = Item("Red hat", "Clothing", root);
var boots = Item("Boots", "Clothing", root);
var snapshot = new InventorySnapshot(
    new SnapshotInfo(1, Guid.NewGuid(), root, DateTime.UtcNow),
    [
        new(root, null, "My Inventory", "RootInventory", 1),
        new(clothes, root, "Clothes", "None", 1),
        new(objects, root, "Objects", "None", 1),
        new(trash, root, "Trash", "Trash", 1),
    ],
    [hat, boots, Item("Welcome", "Notecard", root), Item("Rules", "Notecard", objects), Item("Old box", "Object", trash)]);

// By hand: drag the hat and the boots into a new "Worn" folder inside Clothes.
var builder = new MovePlanBuilder(snapshot);
var worn = builder.EnsureFolder(clothes, "Worn");
builder.Add([new MoveSource(MoveKind.Item, hat.Id), new MoveSource(MoveKind.Item, boots.Id)], worn);

// By a rule: every notecard into a new "Notes" folder inside Objects.
var run = RuleEngine.Evaluate(snapshot, [new InventoryRule("Notecards", objects, TypeLabel: "Notecard", NewSubfolder: "Notes")]);
run.AddTo(builder);

var problems = builder.Validate("Tidy up");
Console.WriteLine($"Validation: {problems.Count} problem(s)");
foreach (var problem in problems)
{
    Console.WriteLine($"  {problem.Sequence}. {problem.Name}: {problem.Message}");
}

var store = new SnapshotStore(args.Length > 0 ? args[0] : AppPaths.DatabasePath);
var plan = await store.SaveMovePlanAsync(builder.ToPlan("Tidy up") with { Status = PlanStatus.Approved }, default);
var runner = new MovePlanRunner(store, new InMemoryGrid(snapshot), TimeSpan.FromMilliseconds(50),
    confirmInterval: TimeSpan.FromMilliseconds(20));
var progress = new ConsoleProgress();

Console.WriteLine($"Running plan {plan.Id} \"{plan.Name}\"");
var ran = await runner.RunAsync(plan, progress);
Print(ran);

var (original, undo) = await runner.UndoAsync(ran, progress);
Print(undo);
Print(original);
return 0;

static void Print(MovePlan plan)
{
    Console.WriteLine($"Plan {plan.Id} \"{plan.Name}\": {plan.Status}");
    foreach (var move in plan.Moves)
    {
        Console.WriteLine($"  {move.Sequence}. {move.Kind} \"{move.Name}\": {move.Status} {move.Error}");
    }
}

/// <summary>Prints each move as the run reaches it.</summary>
sealed class ConsoleProgress : IProgress<RunProgress>
{
    public void Report(RunProgress value)
    {
        if (value.Current is { } name)
        {
            Console.WriteLine($"  [{value.Finished + 1}/{value.Total}] {name}");
        }
    }
}

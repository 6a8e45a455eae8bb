// The client's stores (Settings.SharedFolder, the Shared trackers) are process-wide, so test classes run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The engine stand-in keeps one player loop and one set of statics, as the engine does: tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

using Xunit;

// Some tests change the process's current folder (the licence files sit beside the program) or the
// service locator's provider; test classes therefore run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

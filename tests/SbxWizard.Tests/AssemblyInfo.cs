using Xunit;

// The tests share the process's current directory and VBOX_USER_HOME, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

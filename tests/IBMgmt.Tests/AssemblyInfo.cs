// The library's singletons (the gateway logger that the plug-in and the cmdlets replace, AppConfig, the repository) are
// process-wide: the test collections run one after the other.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

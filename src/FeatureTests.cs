static class AppFeaturesTests { public static void Run() { } }
static class FeatureTests { public static void Run() { } }

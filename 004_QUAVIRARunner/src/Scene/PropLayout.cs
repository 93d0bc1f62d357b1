namespace QUAVIRA.Runner.Scene;

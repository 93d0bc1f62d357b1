namespace QUAVIRA.Content.Scenes;

/// <summary>One object a scene file's object list holds, as Questor's Scene::Save wrote it.</summary>
public sealed record SceneFileObject(
    int Key,
    SceneFileObjectKind Kind,
    int ModelId,
    float[] Position,
    float[] Matrix,
    int Frame,
    int Translucency,
    bool Visible,
    sbyte Light,
    sbyte PointLight,
    int ParentKey,
    int AttachPoint,
    bool FullyLit = false);

/// <summary>A BSP a scene file's BSP list holds, as Questor's Scene::Save wrote it.</summary>
public sealed record SceneFileBsp(string Name, float[] Origin, float[] Box);

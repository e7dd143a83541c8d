// Stand-in for Unity's Transforms package (Unity.Transforms): an entity's position components, and
// the system that carries Translation or LocalTransform into LocalToWorld every frame.
using Unity.Entities;
using Unity.Mathematics;

namespace Unity.Transforms;

public struct LocalToWorld : IComponentData
{
    public float4x4 Value;
    public float3 Position => new(Value.c3.x, Value.c3.y, Value.c3.z);
}

public struct Translation : IComponentData
{
    public float3 Value;
}

public struct LocalTransform : IComponentData
{
    public float3 Position;
}

public class LocalToWorldSystem : SystemBase
{
    protected override void OnUpdate()
    {
        var em = EntityManager;
        foreach (var e in em.CreateEntityQuery(ComponentType.ReadOnly<LocalToWorld>()).ToEntityArray(Unity.Collections.Allocator.Temp))
        {
            // Only the translation column is set; Unity's transform systems also fold rotation and
            // scale into LocalToWorld.
            if (em.HasComponent<LocalTransform>(e))
                em.SetComponentData(e, new LocalToWorld { Value = float4x4.Translate(em.GetComponentData<LocalTransform>(e).Position) });
            else if (em.HasComponent<Translation>(e))
                em.SetComponentData(e, new LocalToWorld { Value = float4x4.Translate(em.GetComponentData<Translation>(e).Value) });
        }
    }
}

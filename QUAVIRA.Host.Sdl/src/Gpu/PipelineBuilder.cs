/*
 * Creates SDL GPU graphics pipelines from a few choices: vertex layout, colour format, sample
 * count, depth mode, blending and whether a depth target exists. Create fills SDL description
 * structs on the stack and passes them to SDL_CreateGPUGraphicsPipeline. On failure it throws with
 * SDL's error text. Blend supplies the colour blend state, and every pipeline draws triangle lists
 * to one colour target.
 */
using SDL;
using static SDL.SDL3;

namespace QUAVIRA.Host.Sdl.Gpu;

/// Graphics pipelines, one per render state.
internal sealed unsafe class PipelineBuilder
{
    private readonly SDL_GPUDevice* _device;

    public PipelineBuilder(SDL_GPUDevice* device) => _device = device;

    public SDL_GPUGraphicsPipeline* Create(
        SDL_GPUShader* vertexShader, SDL_GPUShader* fragmentShader,
        VertexKind vertices, SDL_GPUTextureFormat colour, SDL_GPUSampleCount samples,
        Depth depth, bool blend, bool alphaToCoverage, bool depthTarget = true, bool subtract = false)
    {
        SDL_GPUVertexBufferDescription binding = default;
        binding.slot = 0;
        binding.input_rate = SDL_GPUVertexInputRate.SDL_GPU_VERTEXINPUTRATE_VERTEX;
        // Room for at most four attributes; this buffer, binding and target are locals whose
        // addresses are used only by the create call within this method.
        SDL_GPUVertexAttribute* attributes = stackalloc SDL_GPUVertexAttribute[4];
        uint count = 0;
        // Any kind other than World and Canvas, VertexKind.None included, leaves count at 0, and
        // the create info then declares no vertex buffer.
        if (vertices == VertexKind.World)
        {
            // 32 bytes per vertex, matching the 8-float vertices LevelGeometry builds: three
            // floats at 0, two at 12, one at 20 and two at 24.
            binding.pitch = 32;
            attributes[count++] = new SDL_GPUVertexAttribute { location = 0, format = SDL_GPUVertexElementFormat.SDL_GPU_VERTEXELEMENTFORMAT_FLOAT3, offset = 0 };
            attributes[count++] = new SDL_GPUVertexAttribute { location = 1, format = SDL_GPUVertexElementFormat.SDL_GPU_VERTEXELEMENTFORMAT_FLOAT2, offset = 12 };
            attributes[count++] = new SDL_GPUVertexAttribute { location = 2, format = SDL_GPUVertexElementFormat.SDL_GPU_VERTEXELEMENTFORMAT_FLOAT, offset = 20 };
            attributes[count++] = new SDL_GPUVertexAttribute { location = 3, format = SDL_GPUVertexElementFormat.SDL_GPU_VERTEXELEMENTFORMAT_FLOAT2, offset = 24 };
        }
        else if (vertices == VertexKind.Canvas)
        {
            // The stride comes from the CanvasVertex struct itself; the four unsigned bytes at 16
            // reach the shader as floats from 0 to 1.
            binding.pitch = (uint) sizeof(CanvasVertex);
            attributes[count++] = new SDL_GPUVertexAttribute { location = 0, format = SDL_GPUVertexElementFormat.SDL_GPU_VERTEXELEMENTFORMAT_FLOAT2, offset = 0 };
            attributes[count++] = new SDL_GPUVertexAttribute { location = 1, format = SDL_GPUVertexElementFormat.SDL_GPU_VERTEXELEMENTFORMAT_FLOAT2, offset = 8 };
            attributes[count++] = new SDL_GPUVertexAttribute { location = 2, format = SDL_GPUVertexElementFormat.SDL_GPU_VERTEXELEMENTFORMAT_UBYTE4_NORM, offset = 16 };
            attributes[count++] = new SDL_GPUVertexAttribute { location = 3, format = SDL_GPUVertexElementFormat.SDL_GPU_VERTEXELEMENTFORMAT_FLOAT4, offset = 20 };
        }
        SDL_GPUColorTargetDescription target = new SDL_GPUColorTargetDescription
        {
            format = colour,
            blend_state = Blend(blend, subtract),
        };
        // No culling, so front_face has no effect. Depth passes when the new value is greater than
        // the stored one, so nearer surfaces need larger depth values, and a target cleared to 0
        // lets the first surface pass. Depth.None turns the test off, TestAndWrite also writes,
        // and any other value tests without writing. With depthTarget false, no depth attachment
        // is declared.
        SDL_GPUGraphicsPipelineCreateInfo create = new SDL_GPUGraphicsPipelineCreateInfo
        {
            vertex_shader = vertexShader,
            fragment_shader = fragmentShader,
            vertex_input_state = new SDL_GPUVertexInputState
            {
                vertex_buffer_descriptions = vertices == VertexKind.None ? null : &binding,
                num_vertex_buffers = vertices == VertexKind.None ? 0u : 1u,
                vertex_attributes = attributes,
                num_vertex_attributes = count,
            },
            primitive_type = SDL_GPUPrimitiveType.SDL_GPU_PRIMITIVETYPE_TRIANGLELIST,
            rasterizer_state = new SDL_GPURasterizerState
            {
                fill_mode = SDL_GPUFillMode.SDL_GPU_FILLMODE_FILL,
                cull_mode = SDL_GPUCullMode.SDL_GPU_CULLMODE_NONE,
                front_face = SDL_GPUFrontFace.SDL_GPU_FRONTFACE_COUNTER_CLOCKWISE,
                enable_depth_clip = true,
            },
            multisample_state = new SDL_GPUMultisampleState
            {
                sample_count = samples,
                enable_alpha_to_coverage = alphaToCoverage,
            },
            depth_stencil_state = new SDL_GPUDepthStencilState
            {
                compare_op = SDL_GPUCompareOp.SDL_GPU_COMPAREOP_GREATER,
                enable_depth_test = depth != Depth.None,
                enable_depth_write = depth == Depth.TestAndWrite,
            },
            target_info = new SDL_GPUGraphicsPipelineTargetInfo
            {
                color_target_descriptions = &target,
                num_color_targets = 1,
                depth_stencil_format = SDL_GPUTextureFormat.SDL_GPU_TEXTUREFORMAT_D32_FLOAT,
                has_depth_stencil_target = depthTarget,
            },
        };
        SDL_GPUGraphicsPipeline* created = SDL_CreateGPUGraphicsPipeline(_device, &create);
        if (created == null)
        {
            throw new InvalidOperationException("SDL_CreateGPUGraphicsPipeline: " + SDL_GetError());
        }
        return created;
    }

    /// <summary>
    /// subtract takes precedence over blend: colour becomes destination minus source, so 0.8 minus
    /// 0.3 gives 0.5, and alpha keeps the destination's value. With blend alone, colour is src ×
    /// srcAlpha + dst × (1 − srcAlpha), so a source of 1 at alpha 0.25 over black gives 0.25. With
    /// neither, blending is off.
    /// </summary>
    private static SDL_GPUColorTargetBlendState Blend(bool blend, bool subtract)
        => subtract ? new SDL_GPUColorTargetBlendState
                      {
                          enable_blend = true,
                          src_color_blendfactor = SDL_GPUBlendFactor.SDL_GPU_BLENDFACTOR_ONE,
                          dst_color_blendfactor = SDL_GPUBlendFactor.SDL_GPU_BLENDFACTOR_ONE,
                          color_blend_op = SDL_GPUBlendOp.SDL_GPU_BLENDOP_REVERSE_SUBTRACT,
                          src_alpha_blendfactor = SDL_GPUBlendFactor.SDL_GPU_BLENDFACTOR_ZERO,
                          dst_alpha_blendfactor = SDL_GPUBlendFactor.SDL_GPU_BLENDFACTOR_ONE,
                          alpha_blend_op = SDL_GPUBlendOp.SDL_GPU_BLENDOP_ADD,
                      }
               : !blend ? default
               : new SDL_GPUColorTargetBlendState
                 {
                     enable_blend = true,
                     src_color_blendfactor = SDL_GPUBlendFactor.SDL_GPU_BLENDFACTOR_SRC_ALPHA,
                     dst_color_blendfactor = SDL_GPUBlendFactor.SDL_GPU_BLENDFACTOR_ONE_MINUS_SRC_ALPHA,
                     color_blend_op = SDL_GPUBlendOp.SDL_GPU_BLENDOP_ADD,
                     src_alpha_blendfactor = SDL_GPUBlendFactor.SDL_GPU_BLENDFACTOR_ONE,
                     dst_alpha_blendfactor = SDL_GPUBlendFactor.SDL_GPU_BLENDFACTOR_ONE_MINUS_SRC_ALPHA,
                     alpha_blend_op = SDL_GPUBlendOp.SDL_GPU_BLENDOP_ADD,
                 };
}

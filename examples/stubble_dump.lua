-- The Stubble example: a shader-drawn background that moves with time, a textured mesh and the
-- audio stream. Resources load one per frame while the loader returns true.

meshes = {}
shaders = {}
textures = {}

function bind_mesh_to_name(name, path) meshes[name] = Mesh.makeFromFile(path) end
function unload_mesh(name) meshes[name]:discard() meshes[name] = nil end
function bind_shader_to_name(name, vs, fs) shaders[name] = Shader.makeFromFiles(vs, fs) end
function unload_shader(name) shaders[name]:discard() shaders[name] = nil end
function bind_texture_to_name(name, path) textures[name] = Texture.makeFromFile(path) end
function unload_texure(name) textures[name]:discard() textures[name] = nil end

local loading = {
    function() bind_shader_to_name("background", "shaders/background.vs", "shaders/background.fs") end,
    function() bind_shader_to_name("mesh", "shaders/mesh.vs", "shaders/mesh.fs") end,
    function() bind_mesh_to_name("cube", "meshes/cube.obj") end,
    function() bind_texture_to_name("checker", "textures/checker.png") end,
    function() platform:load_audio_stream({ "music.ogg" }) end,
}
local step = 0

stubble = {}

function stubble.load_resource_and_render_loader()
    step = step + 1
    if loading[step] then
        loading[step]()
        return true
    end
    background = Quad.create()
    background.shader = shaders.background
    cube = Model.make(meshes.cube, shaders.mesh, { textures.checker }, { 0 }, { mat4.identity(), mat4.identity() }, true, BlendMode.None)
    target = Framebuffer.make(platform.render_resolution.x, platform.render_resolution.y)
    return false
end

function run_frame()
    local t = platform:get_time_s()
    target:bind()
    target:clear(0, 0, 0, 1)
    background:render(t)
    cube:setMatrix(0, mat4.perspective(45, target.width / target.height, 0.1, 100))
    cube:setMatrix(1, mat4.object2world(0, 0, -5, 0.6 * t, t, 0, 1))
    cube:setParam(0, math.abs(math.sin(platform:get_beat() * math.pi)))
    cube:render()
    target:unbind()
    target:blit()
    return t < platform.demo_length
end

function shutdown()
    target:discard()
    for name in pairs(meshes) do unload_mesh(name) end
    for name in pairs(shaders) do unload_shader(name) end
    for name in pairs(textures) do unload_texure(name) end
    print("example: shut down")
end

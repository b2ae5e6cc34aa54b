shader_type sky;

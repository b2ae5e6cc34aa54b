shader_type canvas_item;
void fragment() { COLOR.a = 0.0; }

// Placeholder for the room's foliage wind shader: URP Lit's properties plus _WindBaseY, _WindHeight,
// _WindStrength, _WindFlutter, _WindHanging, _WindPhase and the globals _RoomWind, _RoomWindDir, _RoomFan.
// The engine stand-in draws nothing, so only its name is read.
Shader "FoliageWind" { }

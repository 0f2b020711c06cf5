// The document object, not the serialisation wrapper in Rhino/Geometry/RhinoObject.cs.
global using RhinoObject = Rhino.DocObjects.RhinoObject;

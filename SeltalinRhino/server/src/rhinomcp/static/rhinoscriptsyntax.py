# RhinoScript (rhinoscriptsyntax) function reference served by the RhinoScript documentation tools.
# One entry per module: ModuleName and its functions with Name, Signature, Description,
# ArgumentDesc, Returns and Example lines. The value below is plain JSON.
RHINOSCRIPT_FUNCTIONS = [
  {
    "ModuleName": "curve",
    "functions": [
      {
        "Name": "AddCircle",
        "Signature": "AddCircle(plane_or_center, radius)",
        "Description": "Adds a circle curve to the document.",
        "ArgumentDesc": "plane_or_center (plane|point): plane on which the circle will lie. If a point is passed, this will be the center of the circle on the active construction plane\nradius (number): the radius of the circle",
        "Returns": "guid: id of the new curve object",
        "Example": [
          "import rhinoscriptsyntax as rs",
          "plane = rs.WorldXYPlane()",
          "rs.AddCircle(plane, 5.0)"
        ]
      },
      {
        "Name": "AddLine",
        "Signature": "AddLine(start, end)",
        "Description": "Adds a line curve to the current model.",
        "ArgumentDesc": "start, end (point|guid): end points of the line",
        "Returns": "guid: id of the new curve object",
        "Example": [
          "import rhinoscriptsyntax as rs",
          "line = rs.AddLine((0, 0, 0), (10, 0, 0))"
        ]
      },
      {
        "Name": "AddPolyline",
        "Signature": "AddPolyline(points, replace_id=None)",
        "Description": "Adds a polyline curve to the current model.",
        "ArgumentDesc": "points (list of point|guid): list of 3D points. Duplicate, consecutive points will be removed. The list must contain at least two points. If the list contains less than four points, then the first point and last point must be different.\nreplace_id (guid, optional): if set to the id of an existing object, the object will be replaced by this polyline",
        "Returns": "guid: id of the new curve object",
        "Example": [
          "import rhinoscriptsyntax as rs",
          "points = [(0, 0, 0), (10, 0, 0), (10, 10, 0), (0, 0, 0)]",
          "rs.AddPolyline(points)"
        ]
      },
      {
        "Name": "CurveLength",
        "Signature": "CurveLength(curve_id, segment_index=-1, sub_domain=None)",
        "Description": "Returns the length of a curve object.",
        "ArgumentDesc": "curve_id (guid): identifier of the curve object\nsegment_index (number, optional): the curve segment index if curve_id identifies a polycurve\nsub_domain (list of two numbers, optional): non-decreasing sub-domain of the curve on which the calculation is performed. If omitted, the length of the entire curve is returned.",
        "Returns": "number: the length of the curve if successful\nNone: if not successful, or on error",
        "Example": [
          "import rhinoscriptsyntax as rs",
          "line = rs.AddLine((0, 0, 0), (3, 4, 0))",
          "print(rs.CurveLength(line))"
        ]
      }
    ]
  },
  {
    "ModuleName": "geometry",
    "functions": [
      {
        "Name": "AddPoint",
        "Signature": "AddPoint(point, y=None, z=None)",
        "Description": "Adds point object to the document.",
        "ArgumentDesc": "point (point): a Point3d or list(x, y, z) location of the point to add\ny, z (number, optional): y and z coordinates when point is the x coordinate",
        "Returns": "guid: identifier for the object that was added to the doc",
        "Example": [
          "import rhinoscriptsyntax as rs",
          "rs.AddPoint((1, 2, 3))",
          "rs.AddPoint(4, 5, 6)"
        ]
      },
      {
        "Name": "AddTextDot",
        "Signature": "AddTextDot(text, point)",
        "Description": "Adds a text dot to the document.",
        "ArgumentDesc": "text (str): string in the dot\npoint (point): a 3D point identifying the origin point",
        "Returns": "guid: the identifier of the new object if successful",
        "Example": [
          "import rhinoscriptsyntax as rs",
          "rs.AddTextDot(\"howdy\", (1, 2, 3))"
        ]
      }
    ]
  },
  {
    "ModuleName": "layer",
    "functions": [
      {
        "Name": "AddLayer",
        "Signature": "AddLayer(name=None, color=None, visible=True, locked=False, parent=None)",
        "Description": "Adds a new layer to the document.",
        "ArgumentDesc": "name (str, optional): the name of the new layer. If omitted, Rhino automatically generates the layer name.\ncolor (color, optional): a Red-Green-Blue color value. If omitted, black is assigned.\nvisible (bool, optional): layer's visibility\nlocked (bool, optional): layer's locked state\nparent (str, optional): name of the new layer's parent layer. If omitted, the new layer will not have a parent layer.",
        "Returns": "str: the full name of the new layer if successful",
        "Example": [
          "import rhinoscriptsyntax as rs",
          "print(rs.AddLayer(\"Walls\", (255, 0, 0)))",
          "print(rs.AddLayer(\"Doors\", parent=\"Walls\"))"
        ]
      },
      {
        "Name": "CurrentLayer",
        "Signature": "CurrentLayer(layer=None)",
        "Description": "Returns or changes the current layer.",
        "ArgumentDesc": "layer (str|guid, optional): the name or id of an existing layer to make current",
        "Returns": "str: if a layer is not specified, the full name of the current layer\nstr: if a layer is specified, the full name of the previous current layer",
        "Example": [
          "import rhinoscriptsyntax as rs",
          "rs.AddLayer(\"MyLayer\")",
          "rs.CurrentLayer(\"MyLayer\")"
        ]
      },
      {
        "Name": "LayerNames",
        "Signature": "LayerNames(sort=False)",
        "Description": "Returns the names of all layers in the document.",
        "ArgumentDesc": "sort (bool, optional): return a sorted list of the layer names",
        "Returns": "list(str, ...): list of layer names",
        "Example": [
          "import rhinoscriptsyntax as rs",
          "for name in rs.LayerNames(True):",
          "    print(name)"
        ]
      }
    ]
  },
  {
    "ModuleName": "object",
    "functions": [
      {
        "Name": "DeleteObject",
        "Signature": "DeleteObject(object_id)",
        "Description": "Deletes a single object from the document.",
        "ArgumentDesc": "object_id (guid): identifier of the object to delete",
        "Returns": "bool: True or False indicating success or failure",
        "Example": [
          "import rhinoscriptsyntax as rs",
          "point = rs.AddPoint((0, 0, 0))",
          "rs.DeleteObject(point)"
        ]
      },
      {
        "Name": "MoveObject",
        "Signature": "MoveObject(object_id, translation)",
        "Description": "Moves a single object.",
        "ArgumentDesc": "object_id (guid): the identifier of the object to move\ntranslation (vector): list of 3 numbers or Vector3d",
        "Returns": "guid: identifier of the moved object if successful\nNone: on error",
        "Example": [
          "import rhinoscriptsyntax as rs",
          "point = rs.AddPoint((0, 0, 0))",
          "rs.MoveObject(point, (5, 0, 0))"
        ]
      },
      {
        "Name": "ObjectLayer",
        "Signature": "ObjectLayer(object_id, layer=None)",
        "Description": "Returns or modifies the layer of an object.",
        "ArgumentDesc": "object_id (guid|list of guid): the identifier of the object(s)\nlayer (str, optional): name of an existing layer",
        "Returns": "str: if a layer is not specified, the object's current layer\nstr: if a layer is specified, the object's previous layer\nnumber: if object_id is a list or tuple, the number of objects modified",
        "Example": [
          "import rhinoscriptsyntax as rs",
          "rs.AddLayer(\"Points\")",
          "point = rs.AddPoint((1, 1, 0))",
          "rs.ObjectLayer(point, \"Points\")"
        ]
      }
    ]
  },
  {
    "ModuleName": "surface",
    "functions": [
      {
        "Name": "AddBox",
        "Signature": "AddBox(corners)",
        "Description": "Adds a box shaped polysurface to the document.",
        "ArgumentDesc": "corners (list of 8 points): points that define the corners of the box. Points need to be in counter-clockwise order starting with the bottom rectangle of the box.",
        "Returns": "guid: identifier of the new object on success",
        "Example": [
          "import rhinoscriptsyntax as rs",
          "bottom = [(0, 0, 0), (4, 0, 0), (4, 3, 0), (0, 3, 0)]",
          "top = [(x, y, 2) for x, y, z in bottom]",
          "rs.AddBox(bottom + top)"
        ]
      },
      {
        "Name": "AddCylinder",
        "Signature": "AddCylinder(base, height, radius, cap=True)",
        "Description": "Adds a cylinder-shaped polysurface to the document.",
        "ArgumentDesc": "base (point|plane): the 3D base point of the cylinder or the base plane of the cylinder\nheight (point|number): if base is a point, a 3D height point defining the height and direction of the cylinder; if base is a plane, the numeric height\nradius (number): radius of the cylinder\ncap (bool, optional): cap the cylinder",
        "Returns": "guid: identifier of the new object if successful\nNone: on error",
        "Example": [
          "import rhinoscriptsyntax as rs",
          "rs.AddCylinder((0, 0, 0), (0, 0, 10), 2.5)"
        ]
      },
      {
        "Name": "AddSphere",
        "Signature": "AddSphere(center_or_plane, radius)",
        "Description": "Adds a spherical surface to the document.",
        "ArgumentDesc": "center_or_plane (point|plane): center point of the sphere. If a plane is input, the origin of the plane will be the center of the sphere.\nradius (number): radius of the sphere in the current model units",
        "Returns": "guid: identifier of the new object on success\nNone: on error",
        "Example": [
          "import rhinoscriptsyntax as rs",
          "rs.AddSphere((0, 0, 0), 2)"
        ]
      }
    ]
  }
]

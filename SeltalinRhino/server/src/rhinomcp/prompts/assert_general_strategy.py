# Prompt texts served by the RhinoScript documentation provider (prompts/list, prompts/get).
# Each function returns its prompt as one triple-quoted text.


def asset_general_strategy():
    """Defines the preferred strategy for working with Rhino objects"""
    return """When working in Rhino through these tools:

1. Look before you change. Read what is there first: list the layers and objects you need
   (for example with a short execute_rhinoscript_python_code script that prints
   rs.LayerNames() or rs.AllObjects()) instead of assuming the document is empty.
2. Prefer RhinoScript Python (execute_rhinoscript_python_code) for creating and editing
   geometry. Use run_command only for plain Rhino commands typed as at the command prompt
   (e.g. "_Point 0,0,0"), and execute_rhinocommon_csharp_code only when RhinoCommon is
   really needed.
3. Never use interactive functions (rs.GetObject, rs.GetPoint, ...): nobody is at the
   keyboard to answer them. Pass ids, points and values explicitly.
4. Build step by step: one small script per logical step, print the ids and values you
   need for the next step, and check the result before going on.
5. Keep the model organized: put related objects on named layers (rs.AddLayer,
   rs.ObjectLayer) and give objects meaningful names.
6. If a step goes wrong, use undo (and redo) to return to a known state instead of
   piling corrections on top of it.
7. Some scripting tools may be disabled by the user; if a tool reports that it is
   disabled, say so and do not try to work around it.
"""


def rhinoscript_workflow():
    """Workflow for writing RhinoScript Python code"""
    return """Follow this workflow every time you write RhinoScript Python code:

1. Find the functions: call search_rhinoscript_functions with keywords for the task
   (e.g. "circle", "move object", "layer"). Use list_rhinoscript_modules and
   get_module_functions to browse a module.
2. Read the exact documentation: call get_rhinoscript_docs for the topic, or read
   rhinoscript://function/<name>, and use the signatures exactly as documented.
   Do not invent functions or arguments.
3. Write the script: start with import rhinoscriptsyntax as rs, use no interactive
   Get* functions, and print what you need to know (ids, lengths, layer names).
4. Run it with execute_rhinoscript_python_code and read the printed output and any error.
5. On an error, look the failing function up again with get_rhinoscript_docs, fix the
   script and run it again. Use undo to discard a partial result first.
"""

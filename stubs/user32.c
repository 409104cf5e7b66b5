/* Stand-in for user32.dll's SetParent under Mono: hands on to Mono's own Windows Forms, whose
   internal XplatUI.SetParent also keeps its books of the new parent, so the child's children show.
   The Mono process exports the embedding functions called here. */
#include <stddef.h>

void *mono_image_loaded(const char *name);
void *mono_class_from_name(void *image, const char *name_space, const char *name);
void *mono_class_get_method_from_name(void *klass, const char *name, int param_count);
void *mono_runtime_invoke(void *method, void *obj, void **params, void **exc);
void *mono_object_unbox(void *obj);

void *SetParent(void *child, void *parent)
{
    void *forms = mono_image_loaded("System.Windows.Forms");
    void *xplatui = mono_class_from_name(forms, "System.Windows.Forms", "XplatUI");
    void *method = mono_class_get_method_from_name(xplatui, "SetParent", 2);
    void *args[] = { &child, &parent };
    return *(void **)mono_object_unbox(mono_runtime_invoke(method, NULL, args, NULL));
}

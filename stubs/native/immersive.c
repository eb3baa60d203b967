/* STAND-IN for Windows' user32.dll and uxtheme.dll under Mono, which has neither: DestroyIcon and
 * the three unnamed uxtheme exports (ordinals 98, 96 and 95) that the tray's DriveLED calls to
 * find the taskbar's colors. It knows one color set, the light theme. The build renames the
 * ordinal functions to "#98", "#96" and "#95", the names Mono looks up for them. */
#include <stdint.h>

/* The icon handles Mono hands out are its own bitmap copies; there is nothing to free here. */
int DestroyIcon(void *icon)
{
    return icon != 0;
}

static const char *const color_types[] = {
    "ImmersiveSystemBackground",
    "ImmersiveSystemBackgroundDarkTheme",
    "ImmersiveSystemBackgroundLightTheme",
};
/* Colors as 0xAABBGGRR, by color type: the light theme's background is the light one. */
static const uint32_t light_set[] = { 0xFFF3F3F3, 0xFF202020, 0xFFF3F3F3 };

uint32_t ordinal_98(int force_check_registry, int skip_check_on_fail)
{
    return 0;
}

uint32_t ordinal_96(const uint16_t *name)
{
    for (uint32_t type = 0; type < sizeof color_types / sizeof *color_types; type++) {
        const char *known = color_types[type];
        const uint16_t *given = name;
        while (*known && *given == (uint16_t)*known) {
            known++;
            given++;
        }
        if (*known == 0 && *given == 0)
            return type;
    }
    return 0xFFFFFFFF;
}

uint32_t ordinal_95(uint32_t color_set, uint32_t color_type, int ignore_high_contrast, uint32_t high_contrast_cache_mode)
{
    return color_set == 0 && color_type < sizeof light_set / sizeof *light_set ? light_set[color_type] : 0;
}

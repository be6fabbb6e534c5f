#pragma once
int greeting_length(const char *name);

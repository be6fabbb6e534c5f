#pragma once

int LibraryFunction(int value);
